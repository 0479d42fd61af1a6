/*
 * Each test calls one private launcher method through reflection with crafted input and checks
 * every branch it has: which section and keys are rewritten, which language code wins, which feed
 * lines survive, which manifest field is used, when a notice is shown, and where the online count
 * is written. Most tests run several cases one after another on one form or one file, so a later
 * case starts from the file the earlier call left behind. Reset in the constructor puts the
 * culture back to en-US, which matters for the language test that changes it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>The rules that the launcher's jobs rest on, related cases grouped.</summary>
public class RuleTests
{
    private static readonly string NL = Environment.NewLine;

    public RuleTests()
    {
        Launcher.Reset();
    }

    [Fact]
    public void WriteWindowConfigChangesOnlyTheFirstWindowSectionOrAddsOne()
    {
        using (Form form = Launcher.Create())
        {
            // The first [Window] section has a lowercased key with spaces around it and a comment
            // line, and a second [Window] section follows [Sound].
            string config = Launcher.Install("Config.ini", "[Game]" + NL + "Name=x" + NL + "[Window]" + NL + " windowmode = 0" + NL + "; keep" + NL +
                "[Sound]" + NL + "Volume=3" + NL + "[Window]" + NL + "Resolution=1" + NL);
            // The second argument true becomes WindowMode=1 and the third false becomes
            // Borderless=0.
            Launcher.Call(Launcher.FormType, form, "WriteWindowConfig", 4, true, false);
            // Only the first section changes: the spaced key is rewritten as WindowMode=1 in
            // place, the comment stays, and the missing Borderless and Resolution keys are added
            // before [Sound]; the second [Window] keeps Resolution=1.
            Assert.Equal(new[] { "[Game]", "Name=x", "[Window]", "WindowMode=1", "; keep", "Borderless=0", "Resolution=4",
                "[Sound]", "Volume=3", "[Window]", "Resolution=1" }, File.ReadAllLines(config));

            File.WriteAllText(config, "[Game]" + NL + "Name=x");
            Launcher.Call(Launcher.FormType, form, "WriteWindowConfig", 2, false, false);
            // A file without a [Window] section, even one with no final newline, gets a blank line
            // and then a new section holding all three keys.
            Assert.Equal(new[] { "[Game]", "Name=x", string.Empty, "[Window]", "WindowMode=0", "Borderless=0", "Resolution=2" }, File.ReadAllLines(config));
        }
    }

    [Fact]
    public void LanguagePreferenceIsALanguageLineOrABareCodeAndElseFollowsTheUiCulture()
    {
        string ini = Launcher.Install("Launcher.ini");
        using (Form form = Launcher.Create())
        {
            File.WriteAllText(ini, "[Launcher]" + NL + "Language=ES" + NL);
            // The Language value is lowercased: ES becomes es.
            Assert.Equal("es", Launcher.Call(Launcher.FormType, form, "ReadLanguagePreference"));
            File.WriteAllText(ini, " ro ");
            // A file holding only a code is also accepted once trimmed.
            Assert.Equal("ro", Launcher.Call(Launcher.FormType, form, "ReadLanguagePreference"));
            File.WriteAllText(ini, "[Launcher]" + NL + "Language=de" + NL);
            // A code the launcher does not offer falls back to auto.
            Assert.Equal("auto", Launcher.Call(Launcher.FormType, form, "ReadLanguagePreference"));
        }

        Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("ru-RU");
        using (Form form = Launcher.Create())
        {
            // Launcher.ini still says de, so the preference is auto and the ru-RU culture decides
            // the language.
            Assert.Equal("ru", Launcher.Get<string>(form, "_activeLanguage"));
        }

        Type program = Launcher.App.GetType("FenraRioLauncher");
        // An underscore separator is accepted, and only the leading code counts; an unsupported
        // one such as pt, or a blank name, gives en.
        Assert.Equal("zh", Launcher.Call(program, null, "MapCultureToLanguage", "zh_Hans_CN"));
        Assert.Equal("en", Launcher.Call(program, null, "MapCultureToLanguage", "pt-BR"));
        Assert.Equal("en", Launcher.Call(program, null, "MapCultureToLanguage", " "));
    }

    [Fact]
    public void NewsPayloadSkipsBadLinesAndStopsAtThree()
    {
        string url = Base64("https://fenrario.example/n");
        // Lines are joined with CRLF, and each invalid line fails in one way: too few fields, a
        // non-numeric date, a title that is not Base64, a blank title, a plain-http link, and an
        // empty line.
        string payload = string.Join("\r\n", new[]
        {
            "1|" + Base64("two fields"),
            "x|" + Base64("bad date") + "|" + url,
            "2|not base64!|" + url,
            "3|" + Base64("   ") + "|" + url,
            "4|" + Base64("plain http") + "|" + Base64("http://fenrario.example/n"),
            "", "5|" + Base64(" first ") + "|" + url,
            "6|" + Base64("second") + "|" + url,
            "7|" + Base64("third") + "|" + url,
            "8|" + Base64("fourth") + "|" + url
        });
        Array items = (Array)Launcher.Call(Launcher.FormType, null, "ParseNewsPayload", payload);
        // All six bad lines are skipped, the padded title is trimmed, and parsing stops after
        // three items, so fourth is dropped.
        Assert.Equal(new[] { "first", "second", "third" }, items.Cast<object>().Select(i => (string)i.GetType().GetProperty("title").GetValue(i)));
        // The date is kept as the raw number of seconds, 5 for the first item that survived.
        Assert.Equal(5L, items.GetValue(0).GetType().GetProperty("date").GetValue(items.GetValue(0)));
    }

    [Fact]
    public void ManifestFallsBackToSha256AndPayloadRootIsTheArchiveOrNothing()
    {
        Launcher.Serve("version.json", "{\"build\": \"x\", \"package_url\": \"https:\\/\\/fenrario.example\\/p.zip\", \"sha256\": \"AB12\"}");
        object manifest = Launcher.Call(Launcher.Bootstrap, null, "DownloadManifest");
        // A build that is not a number becomes 0, while the escaped package URL is still read.
        Assert.Equal(0, Launcher.Get<int>(manifest, "Build"));
        Assert.Equal("https://fenrario.example/p.zip", Launcher.Get<string>(manifest, "PackageUrl"));
        // Without package_sha256 the plain sha256 value is used exactly as written, including its
        // case.
        Assert.Equal("AB12", Launcher.Get<string>(manifest, "Sha256"));

        string temp = Path.Combine(Path.GetTempPath(), "FenraRioTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(temp, "Data"));
        File.WriteAllText(Path.Combine(temp, "Data", "Item.bmd"), "data");
        // A folder with game data but no client-version.json at its top is not a payload root, so
        // the result is null.
        Assert.Null(Launcher.Call(Launcher.Bootstrap, null, "FindPayloadRoot", temp));
        File.WriteAllText(Path.Combine(temp, "client-version.json"), "{}");
        // Once client-version.json is at the top, the folder itself is the root.
        Assert.Equal(temp, Launcher.Call(Launcher.Bootstrap, null, "FindPayloadRoot", temp));
        Directory.Delete(temp, true);
    }

    [Fact]
    public void NoticeIsShownOnlyWhenEnabledAndInRangeWithEnglishFallbackAndATrustedLink()
    {
        string notice = "\"title_en\": \"Hello\", \"message_en\": \"Text\", \"title_ru\": \"Привет\", \"min_build\": 5, \"max_build\": 9";
        Func<string, int, string, object> parse = (json, build, language) => Launcher.Call(Launcher.Alert, null, "Parse", "{" + json + "}", build, language);

        // A disabled notice is dropped whatever the build.
        Assert.Null(parse("\"enabled\": false, " + notice, 7, "en"));
        Assert.Null(parse("\"enabled\": true, " + notice, 4, "en"));
        // Build 4 is below min_build 5 and build 10 above max_build 9, so both are dropped; 5 and
        // 9 below show both bounds are inclusive.
        Assert.Null(parse("\"enabled\": true, " + notice, 10, "en"));

        object spanish = parse("\"enabled\": true, \"button_url\": \"https://fenrario.example.evil.test/x\", " + notice, 9, "es");
        // No title_es exists, so the English title is used, while the button caption comes from
        // the launcher's own Spanish text.
        Assert.Equal("Hello", Launcher.Get<string>(spanish, "Title"));
        Assert.Equal("Más información", Launcher.Get<string>(spanish, "Button"));
        // A host that only begins with the site's name is not the site or one of its subdomains,
        // so the link is dropped and ButtonUrl is null.
        Assert.Null(Launcher.Get<string>(spanish, "ButtonUrl"));
        object russian = parse("\"enabled\": true, \"button_url\": \"https://news.fenrario.example/x\", " + notice, 5, "ru");
        Assert.Equal("Привет", Launcher.Get<string>(russian, "Title"));
        // A real subdomain over https keeps its link.
        Assert.Equal("https://news.fenrario.example/x", Launcher.Get<string>(russian, "ButtonUrl"));
    }

    [Fact]
    public void OnlineCountGoesAfterTheMarkersTerminatorAndOneByteOnlyForASingleMarker()
    {
        byte[] marker = Encoding.ASCII.GetBytes("FENRARIO_ONLINE_V1");
        string mainDll = Launcher.Install("Main.dll");
        using (Form form = Launcher.Create())
        {
            // 122 bytes of 0x5A with the marker at 100 and a zero at 118: the count needs bytes
            // 120 and 121, exactly the last two.
            byte[] single = Enumerable.Repeat((byte)0x5A, 122).ToArray();
            marker.CopyTo(single, 100);
            single[118] = 0;
            File.WriteAllBytes(mainDll, single);
            Launcher.Call(Launcher.FormType, form, "PatchMainDllOnlineCount", (ushort)0x0102);
            byte[] expected = (byte[])single.Clone();
            expected[120] = 0x02;
            expected[121] = 0x01;
            // Only bytes 120 and 121 change, to 0x02 and 0x01, the little-endian form of 0x0102;
            // byte 119 keeps its 0x5A.
            Assert.Equal(expected, File.ReadAllBytes(mainDll));

            byte[] twice = new byte[200];
            marker.CopyTo(twice, 10);
            marker.CopyTo(twice, 100);
            byte[] unterminated = Enumerable.Repeat((byte)0x5A, 200).ToArray();
            marker.CopyTo(unterminated, 100);
            byte[] noRoom = new byte[121];
            marker.CopyTo(noRoom, 100);
            // A marker that appears twice, a marker with no zero after it, and a 121-byte file too
            // short for the count all leave the file byte for byte as it was.
            foreach (byte[] unchanged in new[] { twice, unterminated, noRoom })
            {
                File.WriteAllBytes(mainDll, unchanged);
                Launcher.Call(Launcher.FormType, form, "PatchMainDllOnlineCount", (ushort)7);
                Assert.Equal(unchanged, File.ReadAllBytes(mainDll));
            }
        }
    }

    private static string Base64(string text)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }
}
