/*
 * Each test starts from folders that Reset has cleared, writes only the input files its job needs,
 * then drives the launcher form through reflection and checks the fields, controls or files the
 * job should leave behind. News loading, the notice and the game start finish on later
 * message-loop turns, so those tests poll with PumpUntil instead of asserting at once. The
 * update-helper test calls the bootstrap's static methods one after another, and each result feeds
 * the next call: the manifest gives the package URL, the download gives the file to hash, and the
 * payload root gives the folder to copy.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

/// <summary>One test for each job of the launcher, through the form as the program runs it.</summary>
public class JobTests
{
    /// <summary>
    /// Expected file texts are built with Environment.NewLine, so the exact-text assertions require
    /// the launcher to write the platform newline.
    /// </summary>
    private static readonly string NL = Environment.NewLine;

    public JobTests()
    {
        // xUnit builds a new instance for every test, so this Reset runs before each one and no
        // test sees files left by another.
        Launcher.Reset();
    }

    [Fact]
    public void Job1_WindowOpensWithItsControlsAndTheClientLineFromClientVersionJson()
    {
        // The version is a JSON string and the build a JSON number; the form keeps them in
        // separate fields, checked at the end.
        Launcher.Install("client-version.json", "{ \"version\": \"2.3.1\", \"build\": 57 }");
        using (Form form = Launcher.Open())
        {
            Assert.Equal(new Size(960, 540), form.ClientSize);
            Assert.Equal("FenraRio - launcher", form.Text);
            Assert.NotNull(form.BackgroundImage);
            Assert.Equal("PLAY", Launcher.Get<Button>(form, "_playButton").Text);
            Assert.Equal("SETTINGS", Launcher.Get<Button>(form, "_settingsButton").Text);
            Assert.Equal("AUTO · EN  ▾", Launcher.Get<Button>(form, "_languageButton").Text);
            Assert.Equal("2.3.1", Launcher.Get<string>(form, "_clientVersionText"));
            Assert.Equal(57, Launcher.Get<int>(form, "_clientBuild"));
        }
    }

    [Fact]
    public void Job2_PickedLanguageSwitchesTheTextsAndIsReadBackAtTheNextStart()
    {
        using (Form form = Launcher.Open())
        {
            Launcher.PickLanguage(form, "ru");
            // Install without content only returns the path; the file must hold exactly the
            // section line and one key line, each ending in a newline.
            Assert.Equal("[Launcher]" + NL + "Language=ru" + NL, File.ReadAllText(Launcher.Install("Launcher.ini")));
            Assert.Equal("ИГРАТЬ", Launcher.Get<Button>(form, "_playButton").Text);
            Assert.Equal("НАСТРОЙКИ", Launcher.Get<Button>(form, "_settingsButton").Text);
            Assert.Equal("FenraRio - лаунчер", form.Text);
            Assert.Equal("НОВОСТИ", Launcher.Get<Label>(form, "_newsHeader").Text);
        }
        // Create builds a form without showing it, so these Russian texts come from reading
        // Launcher.ini during construction, not from the menu pick above.
        using (Form next = Launcher.Create())
        {
            Assert.Equal("ru", Launcher.Get<string>(next, "_activeLanguage"));
            Assert.Equal("ИГРАТЬ", Launcher.Get<Button>(next, "_playButton").Text);
        }
    }

    [Fact]
    public void Job3_ConfigWithoutLangSelectionGetsEnglishOnce()
    {
        // LangSelection sits under [Window] here, and the assertion below expects Eng to be
        // appended at the end of the file while the Ger line stays as it is.
        string config = Launcher.Install("Config.ini", "[Window]" + NL + "Resolution=3" + NL + "LangSelection=Ger" + NL);
        using (Form form = Launcher.Open())
        using (Form next = Launcher.Create())
        {
            // The file is read after a second form has been constructed and still holds a single
            // appended line.
            Assert.Equal("[Window]" + NL + "Resolution=3" + NL + "LangSelection=Ger" + NL + "LangSelection=Eng" + NL, File.ReadAllText(config));
            Assert.Equal("Eng", Launcher.Call(Launcher.FormType, next, "GetDesiredGameLanguage"));
        }
    }

    [Fact]
    public void Job4_SettingsOpenFromConfigAndApplyWritesTheWindowSection()
    {
        string config = Launcher.Install("Config.ini", "[Game]" + NL + "LangSelection=Eng" + NL + "[Window]" + NL + "Resolution=5" + NL + "WindowMode=0" + NL);
        using (Form form = Launcher.Open())
        {
            Launcher.Click(form, "_settingsButton");
            ComboBox resolution = Launcher.Get<ComboBox>(form, "_resolutionCombo");
            ComboBox mode = Launcher.Get<ComboBox>(form, "_displayModeCombo");
            CheckBox borderless = Launcher.Get<CheckBox>(form, "_borderlessCheck");
            // Resolution=5 selects index 5 directly, but WindowMode=0 selects display-mode index
            // 1, and at that index the borderless box is disabled.
            Assert.Equal(5, resolution.SelectedIndex);
            Assert.Equal(1, mode.SelectedIndex);
            Assert.False(borderless.Enabled);

            resolution.SelectedIndex = 7;
            // Index 0 is the windowed mode according to the preview text below; it enables the
            // borderless box, so setting Checked has an effect.
            mode.SelectedIndex = 0;
            borderless.Checked = true;
            Assert.Equal("1920 × 1080" + NL + "16:9" + NL + "Windowed" + NL + "Borderless", Launcher.Get<Label>(form, "_previewInfoLabel").Text);
            Launcher.Click(form, "_applySettingsButton");

            Assert.Equal("Saved to Config.ini", Launcher.Get<Label>(form, "_settingsSavedLabel").Text);
            // Existing keys are rewritten in place and keep their order, the absent Borderless key
            // is added at the end of the section, and the [Game] section is untouched;
            // display-mode index 0 is saved as WindowMode=1.
            Assert.Equal(new[] { "[Game]", "LangSelection=Eng", "[Window]", "Resolution=7", "WindowMode=1", "Borderless=1" }, File.ReadAllLines(config));
        }
    }

    [Fact]
    public void Job5_UpdateCheckEnablesPlayAndReportsAFailedCheck()
    {
        Launcher.Install("client-version.json", "{\"version\": \"1.0.4\", \"build\": 9}");
        // Local and served builds are both 9, so no update is due: PLAY is enabled and the status
        // override stays empty.
        Launcher.Serve("version.json", "{\"build\": 9}");
        using (Form form = Launcher.Open())
        {
            Assert.True(Launcher.Get<Button>(form, "_playButton").Enabled);
            Assert.Equal(string.Empty, Launcher.Get<string>(form, "_startupStatusOverride"));
        }

        // Without the served manifest the check fails, yet the launcher still enables PLAY and
        // only sets the status override text.
        File.Delete(Path.Combine(Launcher.SiteDir, "client", "version.json"));
        using (Form form = Launcher.Open())
        {
            Assert.True(Launcher.Get<Button>(form, "_playButton").Enabled);
            Assert.Equal("Update check unavailable. You can still play.", Launcher.Get<string>(form, "_startupStatusOverride"));
        }
    }

    [Fact]
    public void Job6_UpdateHelperDownloadsAndChecksThePackageThenInstallsThePayload()
    {
        byte[] package = Encoding.ASCII.GetBytes("package bytes");
        string hash;
        using (SHA256 sha = SHA256.Create())
        {
            // Lowercase hex with the dashes removed, the form in which the hash is put into the
            // manifest below.
            hash = BitConverter.ToString(sha.ComputeHash(package)).Replace("-", string.Empty).ToLowerInvariant();
        }
        File.WriteAllBytes(Path.Combine(Launcher.SiteDir, "client", "update.zip"), package);
        // The manifest carries both package_sha256 and a different sha256; the Sha256 assertion
        // shows package_sha256 wins. The URL's slashes are JSON-escaped, so the parser must
        // unescape them.
        Launcher.Serve("version.json", "{\"build\": 12, \"package_url\": \"https:\\/\\/fenrario.example\\/client\\/update.zip\", \"package_sha256\": \"" + hash + "\", \"sha256\": \"00\"}");

        object manifest = Launcher.Call(Launcher.Bootstrap, null, "DownloadManifest");
        Assert.Equal(12, Launcher.Get<int>(manifest, "Build"));
        Assert.Equal(hash, Launcher.Get<string>(manifest, "Sha256"));
        string temp = Path.Combine(Path.GetTempPath(), "FenraRioTest-" + Guid.NewGuid().ToString("N"));
        string zip = Path.Combine(temp, "update.zip");
        Directory.CreateDirectory(temp);
        Launcher.Call(Launcher.Bootstrap, null, "DownloadFile", Launcher.Get<string>(manifest, "PackageUrl"), zip);
        // GetSha256 returns uppercase hex, hence the comparison with the uppercased expected hash.
        Assert.Equal(hash.ToUpperInvariant(), Launcher.Call(Launcher.Bootstrap, null, "GetSha256", zip));

        // What the Windows Shell would have extracted: one wrapping folder around the payload.
        string payload = Path.Combine(temp, "files", "FenraRio-12");
        string install = Path.Combine(temp, "install");
        Directory.CreateDirectory(Path.Combine(payload, "Data"));
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(payload, "client-version.json"), "{\"build\": 12}");
        File.WriteAllText(Path.Combine(payload, "Data", "Item.bmd"), "new");
        File.WriteAllText(Path.Combine(payload, "Config.ini"), "theirs");
        // The install folder already holds the user's own Config.ini and a legacy MuHelper.dll,
        // which the steps below must keep and remove respectively.
        File.WriteAllText(Path.Combine(install, "Config.ini"), "mine");
        File.WriteAllText(Path.Combine(install, "MuHelper.dll"), "old");

        // Called on the extraction folder, FindPayloadRoot descends into the single wrapping
        // folder, the one that holds client-version.json.
        string root = (string)Launcher.Call(Launcher.Bootstrap, null, "FindPayloadRoot", Path.Combine(temp, "files"));
        Assert.Equal(payload, root);
        Launcher.Call(Launcher.Bootstrap, null, "CopyPayload", root, install);
        Launcher.Call(Launcher.Bootstrap, null, "CleanupLegacyFiles", install);

        Assert.Equal(12, Launcher.Call(Launcher.Bootstrap, null, "ReadBuild", Path.Combine(install, "client-version.json")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "Data", "Item.bmd")));
        // CopyPayload replaced Item.bmd with the new file but left the existing Config.ini, so the
        // payload's copy never reaches the install folder.
        Assert.Equal("mine", File.ReadAllText(Path.Combine(install, "Config.ini")));
        Assert.False(File.Exists(Path.Combine(install, "MuHelper.dll")));
        Directory.Delete(temp, true);
    }

    [Fact]
    public void Job7_NewsShowsTheFeedItemsWithDatesAndTheUnavailableTextOnFailure()
    {
        // Each feed line is seconds since the Unix epoch, a Base64 UTF-8 title and a Base64 link,
        // separated by '|'; 86400 seconds is exactly one day after 0.
        Launcher.Serve("launcher-news.php", "0|" + Base64("Season two") + "|" + Base64("https://fenrario.example/news/2") + "\n" +
            "86400|" + Base64("Opening") + "|" + Base64("https://fenrario.example/news/1") + "\n");
        using (Form form = Launcher.Open())
        {
            Label[] titles = Launcher.Get<Label[]>(form, "_newsLinks");
            Label[] dates = Launcher.Get<Label[]>(form, "_newsDates");
            Launcher.PumpUntil(() => titles[0].Visible);
            Assert.Equal(new[] { "Season two", "Opening" }, titles.Take(2).Select(l => l.Text));
            // Dates read day.month, a newline, then the year: 0 becomes 01.01 and 1970, 86400
            // becomes 02.01 and 1970.
            Assert.Equal(new[] { "01.01\n1970", "02.01\n1970" }, dates.Take(2).Select(l => l.Text));
            Assert.Equal("https://fenrario.example/news/2", titles[0].Tag);
            // The feed has only two items, so the third title label stays hidden.
            Assert.False(titles[2].Visible);

            File.Delete(Path.Combine(Launcher.SiteDir, "client", "launcher-news.php"));
            // Picking a language reloads the news; with the feed file gone, the load fails and the
            // Spanish failure text appears while the titles are hidden.
            Launcher.PickLanguage(form, "es");
            Label status = Launcher.Get<Label>(form, "_newsStatus");
            Launcher.PumpUntil(() => status.Text == "No se pudieron cargar las noticias. El juego sigue disponible.");
            Assert.False(titles[0].Visible);
        }
    }

    [Fact]
    public void Job8_PlayWritesTheOnlineCountAndStartsTheGameThroughTheBridge()
    {
        // 160 zero bytes with the 18-byte marker at 100, so bytes 100 to 117 hold the marker and
        // byte 118 is the zero terminator the patch looks for.
        byte[] dll = new byte[160];
        Encoding.ASCII.GetBytes("FENRARIO_ONLINE_V1").CopyTo(dll, 100);
        string mainDll = Launcher.Install("Main.dll");
        File.WriteAllBytes(mainDll, dll);
        Launcher.Serve("online.php", "321\n");
        string gameLog = Launcher.Install("FenraRioGame.log");
        using (Form form = Launcher.Open())
        {
            Launcher.Click(form, "_playButton");
            // The form disposes itself after PLAY and the game appends its log later, so the test
            // waits for both before checking.
            Launcher.PumpUntil(() => form.IsDisposed && File.Exists(gameLog) && new FileInfo(gameLog).Length > 0);
        }

        Assert.StartsWith("FenraRioGame started", File.ReadAllText(gameLog));
        // The count is written little-endian at offset 120: 321 is 0x0141, so byte 120 holds 0x41
        // and byte 121 holds 0x01.
        Assert.Equal(321, BitConverter.ToUInt16(File.ReadAllBytes(mainDll), 120));
    }

    [Fact]
    public void Job9_NoticeShowsInTheLauncherLanguageAndASkipIsRemembered()
    {
        // Build 3 lies at or above min_build 1, and max_build 0 does not hide the notice; there is
        // an English and a Russian title but only an English message.
        Launcher.Serve("launcher-alert.json", "{\"enabled\": true, \"id\": \"n-1\", \"min_build\": 1, \"max_build\": 0, " +
            "\"title_en\": \"Maintenance\", \"title_ru\": \"Обслуживание\", \"message_en\": \"Back at noon.\", " +
            "\"button_url\": \"https://fenrario.example/news\"}");
        Launcher.Install("client-version.json", "{\"build\": 3}");
        using (Form form = Launcher.Open())
        {
            // The notice type keeps its overlay in a static field, read with the type as target;
            // it stays null until the notice has been fetched and shown.
            Launcher.PumpUntil(() => Launcher.Get<Panel>(Launcher.Alert, "_overlay") != null);
            Assert.Same(form, Launcher.Get<Panel>(Launcher.Alert, "_overlay").Parent);
            Assert.Equal("Maintenance", Launcher.Get<Label>(Launcher.Alert, "_titleLabel").Text);

            Launcher.PickLanguage(form, "ru");
            Assert.Equal("Обслуживание", Launcher.Get<Label>(Launcher.Alert, "_titleLabel").Text);
            // No message_ru exists, so after switching to Russian the message stays English while
            // the title changes.
            Assert.Equal("Back at noon.", Launcher.Get<Label>(Launcher.Alert, "_messageLabel").Text);
            Button skip = Launcher.Get<Button>(Launcher.Alert, "_skipButton");
            Assert.Equal("Пропустить", skip.Text);
            skip.PerformClick();
            // Skip removes the overlay and clears the static field.
            Assert.Null(Launcher.Get<Panel>(Launcher.Alert, "_overlay"));
        }

        // The log lives in the per-user data folder and Reset does not clear it, so the test
        // counts matching lines before opening and waits for one more.
        string log = Path.Combine(Launcher.DataDir, "launcher-alert.log");
        Func<int> remembered = () => File.ReadAllText(log).Split('\n').Count(l => l.Contains("dismissal remembered; id=n-1"));
        int before = remembered();
        using (Form next = Launcher.Open())
        {
            // Reset removed the dismissal file only before the test; the skip above recorded n-1,
            // so the second launcher logs that it remembered the dismissal and shows no overlay.
            Launcher.PumpUntil(() => remembered() > before);
            Assert.Null(Launcher.Get<Panel>(Launcher.Alert, "_overlay"));
        }
    }

    private static string Base64(string text)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }
}
