/*
 * Runs a Windows Forms launcher for a game client. Main first lets NativeBootstrap.TryRun handle
 * the command-line arguments, and builds LauncherForm only when TryRun declines. The form reads
 * Launcher.ini and Config.ini next to the executable and resolves one of five launcher languages.
 * Once shown, it starts a background build check and a news download, and hands both results back
 * to the UI thread through SafeUi. The settings panel rewrites the [Window] section of Config.ini,
 * asking for elevation through icacls when the write is refused. Pressing play patches an online
 * count into Main.dll, then either starts main.exe directly or calls
 * NativeBootstrap.StartGameBridge, and closes the form once the launch succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Holds the entry point, the culture-to-language helpers (public, so code outside the form can
/// call them) and the form itself as a nested class.
/// </summary>
internal static class FenraRioLauncher
{
    /// <summary>
    /// Stored preference value meaning "follow the Windows UI language". Every place that reads it
    /// compares case-insensitively.
    /// </summary>
    private const string AutoLanguage = "auto";

    /// <summary>
    /// Windows Forms needs a single-threaded apartment for its COM-based parts such as common
    /// dialogs and drag and drop.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // When TryRun returns true the process ends here without creating any UI.
        if (NativeBootstrap.TryRun(args))
        {
            return;
        }

        // Visual styles and the GDI+ text default must be set before the first window is created.
        // Application.Run then blocks until the form closes.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LauncherForm());
    }

    /// <summary>
    /// Reduces a culture name to its primary language subtag and keeps it only if the launcher has
    /// texts for it. Example: "zh_Hant-TW" becomes "zh-hant-tw", splits to "zh" and returns "zh".
    /// "de-DE" returns "en", and blank input also returns "en".
    /// </summary>
    public static string MapCultureToLanguage(string cultureName)
    {
        if (string.IsNullOrWhiteSpace(cultureName))
        {
            return "en";
        }

        // Underscores become hyphens so a name such as "ru_RU" splits the same way as "ru-RU";
        // element 0 exists even when there is no hyphen.
        string code = cultureName.Trim().Replace('_', '-').ToLowerInvariant().Split('-')[0];
        // The five cases match SupportedLauncherLanguages and the tables in BuildTexts. Any other
        // code falls back to English.
        switch (code)
        {
            case "ru": return "ru";
            case "es": return "es";
            case "ro": return "ro";
            case "zh": return "zh";
            case "en": return "en";
            default: return "en";
        }
    }

    /// <summary>
    /// Maps a launcher code to the three-letter value used by the LangSelection key in Config.ini.
    /// Only ru and es have game counterparts; en, ro, zh, null and unknown codes all map to Eng.
    /// </summary>
    public static string MapLauncherToGameLanguage(string launcherLanguage)
    {
        switch ((launcherLanguage ?? "").ToLowerInvariant())
        {
            case "ru": return "Rus";
            case "es": return "Spn";
            default: return "Eng";
        }
    }

    /// <summary>
    /// Case-insensitive, so a preference such as "RU" still counts. ApplyLanguagePreference
    /// lowercases the value before using it.
    /// </summary>
    private static readonly HashSet<string> SupportedLauncherLanguages = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ru", "en", "es", "ro", "zh" };

    /// <summary>
    /// Fixed-size 960x540 window that paints its title, status and footer text in OnPaint and hosts
    /// the news panel, the play, language and settings buttons, and the settings panel. All
    /// positions are absolute pixel rectangles, so moving a control usually means checking the
    /// translucent bands painted in OnPaint as well.
    /// </summary>
    internal sealed class LauncherForm : Form
    {
        /// <summary>
        /// The order of this table defines the Resolution index stored in Config.ini. Index 2
        /// (1024x768) is the fallback wherever an index is out of range, so inserting or reordering
        /// entries changes what existing config files select.
        /// </summary>
        private static readonly Size[] ResolutionValues = new Size[]
        {
            new Size(640, 480),
            new Size(800, 600),
            new Size(1024, 768),
            new Size(1280, 1024),
            new Size(1280, 720),
            new Size(1366, 768),
            new Size(1600, 900),
            new Size(1920, 1080)
        };

        /// <summary>
        /// Holds one string table per launcher language, built in BuildTexts. LanguageInfo is a
        /// format string: {0} takes the launcher language name and {1} the game language label, as
        /// OnPaint uses it.
        /// </summary>
        private sealed class Texts
        {
            public string Play;
            public string Settings;
            public string SettingsTitle;
            public string Resolution;
            public string DisplayMode;
            public string Windowed;
            public string Fullscreen;
            public string Borderless;
            public string Preview;
            public string Apply;
            public string Cancel;
            public string SettingsSaved;
            public string CheckingUpdates;
            public string InstallingUpdate;
            public string UpdateCheckFailed;
            public string Starting;
            public string Status;
            public string Footer;
            public string AutoWindows;
            public string LanguageButtonTip;
            public string LauncherWord;
            public string LanguageInfo;
            public string GameEnglish;
            public string GameRussian;
            public string GameSpanish;
            public string MissingLauncherScript;
            public string StartError;
        }

        /// <summary>
        /// Every path below is built from the directory of the running assembly, not from the
        /// current working directory.
        /// </summary>
        private readonly string _baseDirectory;
        private readonly string _launcherIniPath;
        private readonly string _configPath;
        private readonly string _launcherScriptPath;
        private readonly Image _background;
        private readonly Button _playButton;
        private readonly Button _languageButton;
        private readonly Button _settingsButton;
        private readonly ContextMenuStrip _languageMenu;
        private readonly ToolTip _toolTip;
        private readonly Font _titleFont;
        private readonly Font _subtitleFont;
        private readonly Font _statusFont;
        private readonly Font _footerFont;
        /// <summary>
        /// Keyed case-insensitively by launcher code. It always contains "en", which CurrentTexts
        /// uses as its fallback.
        /// </summary>
        private readonly Dictionary<string, Texts> _texts;
        private readonly Panel _newsPanel;
        private readonly Label _newsHeader;
        private readonly Label _newsStatus;
        private readonly LinkLabel _allNewsLink;
        /// <summary>
        /// Three fixed news rows. ParseNewsPayload also stops at three items, and ApplyNews hides
        /// any row without an item. Each title label's Tag holds its article URL for
        /// NewsLabelClicked.
        /// </summary>
        private readonly Label[] _newsLinks = new Label[3];
        private readonly Label[] _newsDates = new Label[3];
        private readonly Panel _settingsPanel;
        private readonly Label _settingsTitleLabel;
        private readonly Label _resolutionLabel;
        private readonly Label _displayModeLabel;
        private readonly ComboBox _resolutionCombo;
        private readonly ComboBox _displayModeCombo;
        private readonly CheckBox _borderlessCheck;
        private readonly Label _previewLabel;
        private readonly Panel _resolutionPreview;
        private readonly Label _previewInfoLabel;
        private readonly Label _settingsSavedLabel;
        private readonly Button _applySettingsButton;
        private readonly Button _cancelSettingsButton;
        /// <summary>
        /// Shown in the footer. LoadClientVersionInfo replaces it when client-version.json has a
        /// version string.
        /// </summary>
        private string _clientVersionText = "1.0.4";
        /// <summary>
        /// The user's choice: "auto" or a launcher code. _activeLanguage is the resolved code
        /// actually used for texts, so on a Russian Windows with "auto" the preference stays auto
        /// and the active language is ru.
        /// </summary>
        private string _languagePreference;
        private string _activeLanguage;
        /// <summary>
        /// Set while a launch is in progress. It blocks a second StartGame, keeps the startup
        /// update check from starting, and makes the play button show the Starting text.
        /// </summary>
        private bool _starting;
        /// <summary>
        /// Incremented for each news request. A background result is applied only if its captured
        /// number still equals this field, so a slow reply for an old language cannot overwrite a
        /// newer one.
        /// </summary>
        private int _newsLoadGeneration;
        /// <summary>
        /// Local build number from client-version.json, 0 when absent. The startup check updates
        /// only when the remote build is strictly greater, so with no local file any positive
        /// remote build counts as newer.
        /// </summary>
        private int _clientBuild;
        private bool _settingsVisible;
        /// <summary>
        /// Guards BeginStartupUpdateCheck so the remote check runs at most once per form.
        /// </summary>
        private bool _startupUpdateCheckStarted;
        /// <summary>
        /// When non-empty, OnPaint shows this text instead of the language's Status line. The
        /// update check sets it to progress or failure text and resets it to empty after a
        /// successful check.
        /// </summary>
        private string _startupStatusOverride;

        /// <summary>
        /// Falls back to English both when _activeLanguage is still null, before
        /// ApplyLanguagePreference has run, and when it names a language without a table.
        /// </summary>
        private Texts CurrentTexts
        {
            get
            {
                Texts texts;
                if (!_texts.TryGetValue(_activeLanguage ?? "en", out texts))
                {
                    return _texts["en"];
                }
                return texts;
            }
        }

        public LauncherForm()
        {
            // Uses the AppDomain base directory only when the assembly's directory cannot be
            // determined.
            _baseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory;
            _launcherIniPath = Path.Combine(_baseDirectory, "Launcher.ini");
            _configPath = Path.Combine(_baseDirectory, "Config.ini");
            _launcherScriptPath = Path.Combine(_baseDirectory, "FenraRioLauncher.ps1");
            // The string tables must exist before any caption is set. CurrentTexts is first read
            // from ApplyLanguagePreference near the end of this constructor.
            _texts = BuildTexts();

            Text = "FenraRio - launcher";
            ClientSize = new Size(960, 540);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = true;
            BackColor = Color.FromArgb(13, 14, 17);
            ForeColor = Color.White;
            DoubleBuffered = true;
            AutoScaleMode = AutoScaleMode.Dpi;

            // A missing or unreadable icon file is ignored, and the default form icon stays.
            try
            {
                string iconPath = Path.Combine(_baseDirectory, "FenraRio.ico");
                if (File.Exists(iconPath))
                {
                    Icon = new Icon(iconPath);
                }
            }
            catch
            {
            }

            // The background is an embedded PNG. If it cannot be loaded, the form keeps its dark
            // BackColor.
            _background = LoadBackground();
            if (_background != null)
            {
                BackgroundImage = _background;
                BackgroundImageLayout = ImageLayout.Stretch;
            }

            // These four fonts are kept in fields so Dispose can release them. _statusFont is also
            // shared by several settings controls below.
            _titleFont = CreateFont("Georgia", 32f, FontStyle.Bold);
            _subtitleFont = CreateFont("Segoe UI Semibold", 11f, FontStyle.Regular);
            _statusFont = CreateFont("Segoe UI", 9f, FontStyle.Regular);
            _footerFont = CreateFont("Segoe UI", 8.5f, FontStyle.Regular);
            // Runs before the controls are built, so _clientBuild is already known when the Shown
            // handler starts the update check and passes the build on.
            LoadClientVersionInfo();

            // News panel on the right. Its labels use coordinates relative to the panel.
            _newsPanel = new Panel();
            _newsPanel.Bounds = new Rectangle(650, 184, 286, 228);
            _newsPanel.BackColor = Color.FromArgb(22, 23, 28);
            _newsPanel.BorderStyle = BorderStyle.FixedSingle;

            _newsHeader = new Label();
            _newsHeader.Bounds = new Rectangle(12, 9, 150, 24);
            _newsHeader.BackColor = Color.Transparent;
            _newsHeader.ForeColor = Color.FromArgb(248, 224, 176);
            _newsHeader.Font = CreateFont("Segoe UI Semibold", 10.5f, FontStyle.Bold);
            _newsHeader.TextAlign = ContentAlignment.MiddleLeft;

            _allNewsLink = new LinkLabel();
            _allNewsLink.Bounds = new Rectangle(177, 9, 96, 24);
            _allNewsLink.BackColor = Color.Transparent;
            _allNewsLink.LinkColor = Color.FromArgb(225, 181, 101);
            _allNewsLink.ActiveLinkColor = Color.FromArgb(255, 230, 170);
            _allNewsLink.VisitedLinkColor = Color.FromArgb(225, 181, 101);
            _allNewsLink.Font = CreateFont("Segoe UI", 8.5f, FontStyle.Regular);
            _allNewsLink.TextAlign = ContentAlignment.MiddleRight;
            _allNewsLink.LinkBehavior = LinkBehavior.HoverUnderline;
            _allNewsLink.Cursor = Cursors.Hand;
            // Goes through OpenExternalUrl, which opens only https addresses.
            _allNewsLink.LinkClicked += delegate { OpenExternalUrl("https://fenrario.example/index.php?module=news"); };

            // Covers the same area as the three news rows. It is shown instead of them while
            // loading and when loading fails.
            _newsStatus = new Label();
            _newsStatus.Bounds = new Rectangle(12, 42, 260, 160);
            _newsStatus.BackColor = Color.Transparent;
            _newsStatus.ForeColor = Color.FromArgb(184, 190, 198);
            _newsStatus.Font = CreateFont("Segoe UI", 9f, FontStyle.Regular);
            _newsStatus.TextAlign = ContentAlignment.TopLeft;

            _newsPanel.Controls.Add(_newsHeader);
            _newsPanel.Controls.Add(_allNewsLink);
            _newsPanel.Controls.Add(_newsStatus);

            // Each row is 57 pixels tall: row i has its date at y = 43 + 57i and its title at y =
            // 40 + 57i, so the dates start at 43, 100 and 157. Both labels stay hidden until
            // ApplyNews fills them.
            for (int i = 0; i < _newsLinks.Length; i++)
            {
                Label dateLabel = new Label();
                dateLabel.Bounds = new Rectangle(12, 43 + (i * 57), 58, 38);
                dateLabel.BackColor = Color.Transparent;
                dateLabel.ForeColor = Color.FromArgb(140, 148, 158);
                dateLabel.Font = CreateFont("Segoe UI", 8f, FontStyle.Regular);
                dateLabel.TextAlign = ContentAlignment.TopLeft;
                dateLabel.Visible = false;

                Label titleLabel = new Label();
                titleLabel.Bounds = new Rectangle(70, 40 + (i * 57), 202, 44);
                titleLabel.BackColor = Color.Transparent;
                titleLabel.ForeColor = Color.FromArgb(236, 220, 188);
                titleLabel.Font = CreateFont("Segoe UI Semibold", 8.7f, FontStyle.Regular);
                titleLabel.Cursor = Cursors.Hand;
                titleLabel.TextAlign = ContentAlignment.TopLeft;
                titleLabel.Visible = false;
                // Hovering only brightens the title colour and leaving restores it. The click
                // handler reads the URL from the label's Tag.
                titleLabel.Click += NewsLabelClicked;
                titleLabel.MouseEnter += delegate(object sender, EventArgs args) { ((Label)sender).ForeColor = Color.FromArgb(255, 232, 178); };
                titleLabel.MouseLeave += delegate(object sender, EventArgs args) { ((Label)sender).ForeColor = Color.FromArgb(236, 220, 188); };

                _newsDates[i] = dateLabel;
                _newsLinks[i] = titleLabel;
                _newsPanel.Controls.Add(dateLabel);
                _newsPanel.Controls.Add(titleLabel);
            }

            Controls.Add(_newsPanel);

            // Sits inside the lower dark band painted by OnPaint (y 310 to 460). The settings
            // panel overlaps it, so ShowSettingsPanel hides it while the panel is open.
            _playButton = new Button();
            _playButton.Bounds = new Rectangle(347, 354, 266, 58);
            _playButton.FlatStyle = FlatStyle.Flat;
            _playButton.BackColor = Color.FromArgb(126, 67, 22);
            _playButton.ForeColor = Color.FromArgb(255, 241, 213);
            _playButton.Cursor = Cursors.Hand;
            _playButton.TabStop = true;
            _playButton.FlatAppearance.BorderColor = Color.FromArgb(200, 139, 67);
            _playButton.FlatAppearance.BorderSize = 1;
            _playButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(151, 82, 27);
            _playButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(105, 54, 16);
            _playButton.Font = CreateFont("Segoe UI Semibold", 13f, FontStyle.Bold);
            _playButton.Click += StartGame;
            Controls.Add(_playButton);

            _languageButton = new Button();
            _languageButton.Bounds = new Rectangle(824, 18, 102, 32);
            _languageButton.FlatStyle = FlatStyle.Flat;
            _languageButton.BackColor = Color.FromArgb(28, 29, 34);
            _languageButton.ForeColor = Color.FromArgb(242, 214, 157);
            _languageButton.Cursor = Cursors.Hand;
            _languageButton.TabStop = true;
            _languageButton.FlatAppearance.BorderColor = Color.FromArgb(90, 242, 214, 157);
            _languageButton.FlatAppearance.BorderSize = 1;
            _languageButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(200, 42, 42, 49);
            _languageButton.Font = CreateFont("Segoe UI Semibold", 9f, FontStyle.Bold);
            // ShowLanguageMenu rebuilds the menu on every opening, so the checkmarks and the
            // Windows-language caption are current.
            _languageButton.Click += delegate { ShowLanguageMenu(); };
            Controls.Add(_languageButton);

            _settingsButton = new Button();
            _settingsButton.Bounds = new Rectangle(710, 18, 102, 32);
            _settingsButton.FlatStyle = FlatStyle.Flat;
            _settingsButton.BackColor = Color.FromArgb(28, 29, 34);
            _settingsButton.ForeColor = Color.FromArgb(242, 214, 157);
            _settingsButton.Cursor = Cursors.Hand;
            _settingsButton.TabStop = true;
            _settingsButton.FlatAppearance.BorderColor = Color.FromArgb(90, 242, 214, 157);
            _settingsButton.FlatAppearance.BorderSize = 1;
            _settingsButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(200, 42, 42, 49);
            _settingsButton.Font = CreateFont("Segoe UI Semibold", 8.5f, FontStyle.Bold);
            _settingsButton.Click += delegate { ToggleSettingsPanel(); };
            Controls.Add(_settingsButton);

            // Starts hidden. ShowSettingsPanel reloads its values from Config.ini on every
            // opening, so edits that were never applied are lost after Cancel.
            _settingsPanel = new Panel();
            _settingsPanel.Bounds = new Rectangle(70, 184, 550, 250);
            _settingsPanel.BackColor = Color.FromArgb(18, 19, 24);
            _settingsPanel.BorderStyle = BorderStyle.FixedSingle;
            _settingsPanel.Visible = false;

            _settingsTitleLabel = new Label();
            _settingsTitleLabel.Bounds = new Rectangle(16, 10, 320, 28);
            _settingsTitleLabel.BackColor = Color.Transparent;
            _settingsTitleLabel.ForeColor = Color.FromArgb(248, 224, 176);
            _settingsTitleLabel.Font = CreateFont("Segoe UI Semibold", 12f, FontStyle.Bold);
            _settingsTitleLabel.TextAlign = ContentAlignment.MiddleLeft;
            _settingsPanel.Controls.Add(_settingsTitleLabel);

            _resolutionLabel = new Label();
            _resolutionLabel.Bounds = new Rectangle(18, 44, 200, 20);
            _resolutionLabel.BackColor = Color.Transparent;
            _resolutionLabel.ForeColor = Color.FromArgb(190, 198, 204);
            _resolutionLabel.Font = _statusFont;
            _settingsPanel.Controls.Add(_resolutionLabel);

            _resolutionCombo = new ComboBox();
            _resolutionCombo.Bounds = new Rectangle(18, 66, 200, 28);
            _resolutionCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            _resolutionCombo.FlatStyle = FlatStyle.Flat;
            _resolutionCombo.BackColor = Color.FromArgb(31, 32, 38);
            _resolutionCombo.ForeColor = Color.FromArgb(238, 238, 238);
            _resolutionCombo.Font = _statusFont;
            // Item indices line up with ResolutionValues, which is how SelectedIndex becomes the
            // Resolution value written to Config.ini.
            for (int i = 0; i < ResolutionValues.Length; i++)
            {
                _resolutionCombo.Items.Add(FormatResolutionName(ResolutionValues[i]));
            }
            _settingsPanel.Controls.Add(_resolutionCombo);

            _displayModeLabel = new Label();
            _displayModeLabel.Bounds = new Rectangle(238, 44, 145, 20);
            _displayModeLabel.BackColor = Color.Transparent;
            _displayModeLabel.ForeColor = Color.FromArgb(190, 198, 204);
            _displayModeLabel.Font = _statusFont;
            _settingsPanel.Controls.Add(_displayModeLabel);

            _displayModeCombo = new ComboBox();
            _displayModeCombo.Bounds = new Rectangle(238, 66, 145, 28);
            _displayModeCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            _displayModeCombo.FlatStyle = FlatStyle.Flat;
            _displayModeCombo.BackColor = Color.FromArgb(31, 32, 38);
            _displayModeCombo.ForeColor = Color.FromArgb(238, 238, 238);
            _displayModeCombo.Font = _statusFont;
            // Placeholder captions that UpdateLanguageUi replaces with localized ones. Throughout
            // the form, index 0 means windowed and index 1 means fullscreen.
            _displayModeCombo.Items.Add("Windowed");
            _displayModeCombo.Items.Add("Fullscreen");
            _settingsPanel.Controls.Add(_displayModeCombo);

            // Applies only to windowed mode. It is disabled whenever fullscreen is selected, and
            // SaveWindowSettings writes Borderless=0 for fullscreen whatever its check state.
            _borderlessCheck = new CheckBox();
            _borderlessCheck.Bounds = new Rectangle(405, 66, 130, 28);
            _borderlessCheck.BackColor = Color.Transparent;
            _borderlessCheck.ForeColor = Color.FromArgb(236, 220, 188);
            _borderlessCheck.FlatStyle = FlatStyle.Flat;
            _borderlessCheck.Font = _statusFont;
            _borderlessCheck.Cursor = Cursors.Hand;
            _settingsPanel.Controls.Add(_borderlessCheck);

            _previewLabel = new Label();
            _previewLabel.Bounds = new Rectangle(18, 104, 200, 20);
            _previewLabel.BackColor = Color.Transparent;
            _previewLabel.ForeColor = Color.FromArgb(190, 198, 204);
            _previewLabel.Font = _statusFont;
            _settingsPanel.Controls.Add(_previewLabel);

            // Painted by PaintResolutionPreview as a rectangle with the selected aspect ratio.
            // UpdateSettingsPreview invalidates it after every change.
            _resolutionPreview = new Panel();
            _resolutionPreview.Bounds = new Rectangle(18, 126, 360, 68);
            _resolutionPreview.BackColor = Color.FromArgb(12, 13, 16);
            _resolutionPreview.BorderStyle = BorderStyle.FixedSingle;
            _resolutionPreview.Paint += delegate(object sender, PaintEventArgs args) { PaintResolutionPreview(args); };
            _settingsPanel.Controls.Add(_resolutionPreview);

            _previewInfoLabel = new Label();
            _previewInfoLabel.Bounds = new Rectangle(392, 126, 140, 64);
            _previewInfoLabel.BackColor = Color.Transparent;
            _previewInfoLabel.ForeColor = Color.FromArgb(225, 181, 101);
            _previewInfoLabel.Font = _statusFont;
            _previewInfoLabel.TextAlign = ContentAlignment.MiddleLeft;
            _settingsPanel.Controls.Add(_previewInfoLabel);

            _settingsSavedLabel = new Label();
            _settingsSavedLabel.Bounds = new Rectangle(18, 207, 280, 28);
            _settingsSavedLabel.BackColor = Color.Transparent;
            _settingsSavedLabel.ForeColor = Color.FromArgb(114, 210, 132);
            _settingsSavedLabel.Font = _statusFont;
            _settingsSavedLabel.TextAlign = ContentAlignment.MiddleLeft;
            _settingsPanel.Controls.Add(_settingsSavedLabel);

            // The primary (Apply) button reuses the play button's warm colours; the secondary one
            // uses the dark scheme.
            _applySettingsButton = CreateSettingsActionButton(new Rectangle(322, 204, 100, 32), true);
            _cancelSettingsButton = CreateSettingsActionButton(new Rectangle(432, 204, 100, 32), false);
            _settingsPanel.Controls.Add(_applySettingsButton);
            _settingsPanel.Controls.Add(_cancelSettingsButton);

            Controls.Add(_settingsPanel);
            // Keeps the panel above the play button, which it overlaps, in z-order.
            _settingsPanel.BringToFront();

            // Handlers are attached only once every settings control exists, because
            // UpdateSettingsPreview reads the combos, the check box and the preview label
            // together.
            _resolutionCombo.SelectedIndexChanged += delegate { UpdateSettingsPreview(); };
            _displayModeCombo.SelectedIndexChanged += delegate
            {
                // Borderless is meaningful only for windowed mode (index 0).
                _borderlessCheck.Enabled = _displayModeCombo.SelectedIndex == 0;
                UpdateSettingsPreview();
            };
            _borderlessCheck.CheckedChanged += delegate { UpdateSettingsPreview(); };
            // Apply writes at once and keeps the panel open so the saved message can appear.
            // Cancel only hides the panel.
            _applySettingsButton.Click += delegate { SaveWindowSettings(); };
            _cancelSettingsButton.Click += delegate { HideSettingsPanel(); };

            _languageMenu = new ContextMenuStrip();
            _languageMenu.ShowImageMargin = false;
            _languageMenu.ShowCheckMargin = true;
            _languageMenu.BackColor = Color.FromArgb(31, 32, 38);
            _languageMenu.ForeColor = Color.FromArgb(240, 240, 240);
            _languageMenu.Font = CreateFont("Segoe UI", 9.5f, FontStyle.Regular);
            // The custom renderer supplies the dark colours. Closing the menu repaints the
            // language button.
            _languageMenu.Renderer = new DarkMenuRenderer();
            _languageMenu.Closed += delegate { _languageButton.Invalidate(); };

            _toolTip = new ToolTip();
            _toolTip.AutomaticDelay = 250;
            _toolTip.AutoPopDelay = 8000;
            _toolTip.InitialDelay = 300;
            _toolTip.ReshowDelay = 100;

            // Resolving the preference here also ensures Config.ini has a LangSelection line and
            // fills every caption. save is false because the value was just read from
            // Launcher.ini.
            _languagePreference = ReadLanguagePreference();
            ApplyLanguagePreference(false);

            // Network work waits until the form is shown, because SafeUi and LoadNewsAsync need a
            // created window handle to post results back.
            Shown += delegate
            {
                BeginStartupUpdateCheck();
                LoadNewsAsync();
                LauncherAlert72.LoadAndShowAsync(this, _clientBuild, _activeLanguage);
            };
        }

        /// <summary>
        /// Paints three translucent black bands over the background: the top 86 pixels, a 150-pixel
        /// band from y 310 behind the status line and play button, and the 42-pixel footer. It then
        /// draws the title, status, language summary and footer texts directly instead of using
        /// labels.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            using (Brush overlay = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
            {
                g.FillRectangle(overlay, new Rectangle(0, 0, ClientSize.Width, 86));
                g.FillRectangle(overlay, new Rectangle(0, 310, ClientSize.Width, 150));
                g.FillRectangle(overlay, new Rectangle(0, ClientSize.Height - 42, ClientSize.Width, 42));
            }

            Texts t = CurrentTexts;
            using (Brush titleBrush = new SolidBrush(Color.FromArgb(248, 224, 176)))
            using (Brush subtitleBrush = new SolidBrush(Color.FromArgb(236, 236, 236)))
            using (Brush statusBrush = new SolidBrush(Color.FromArgb(190, 198, 204)))
            using (Brush languageBrush = new SolidBrush(Color.FromArgb(225, 181, 101)))
            {
                DrawCentered(g, "FenraRio", _titleFont, titleBrush, new Rectangle(70, 92, 550, 52));
                DrawCentered(g, "MU Online 97d/99i  |  Classic", _subtitleFont, subtitleBrush, new Rectangle(70, 146, 550, 28));
                // Whenever the update check has set a non-empty override, it replaces the static
                // status text.
                DrawCentered(g, string.IsNullOrEmpty(_startupStatusOverride) ? t.Status : _startupStatusOverride, _statusFont, statusBrush, new Rectangle(70, 313, 550, 28));
                // The game language comes from LangSelection in Config.ini, not from the launcher
                // language, so the two can differ. With launcher ro and LangSelection=Eng, the
                // line shows the Romanian name and the Romanian word for English.
                string gameLanguage = GetDesiredGameLanguage();
                string languageInfo = string.Format(t.LanguageInfo,
                    GetNativeLanguageName(_activeLanguage),
                    GetGameLanguageLabel(gameLanguage, t));
                DrawCentered(g, languageInfo, _footerFont, languageBrush, new Rectangle(70, 425, 550, 24));
                g.DrawString(t.Footer, _footerFont, statusBrush, new PointF(18f, ClientSize.Height - 27));
                // The build suffix appears only when a positive build was read. Version 1.0.4 with
                // build 37 gives "Client 1.0.4 · build 37".
                string clientInfo = "Client " + _clientVersionText + (_clientBuild > 0 ? " · build " + _clientBuild.ToString(CultureInfo.InvariantCulture) : string.Empty);
                SizeF clientInfoSize = g.MeasureString(clientInfo, _footerFont);
                // Right-aligned by measuring the text and placing it at the client width minus its
                // width minus an 18-pixel margin.
                g.DrawString(clientInfo, _footerFont, statusBrush, new PointF(ClientSize.Width - clientInfoSize.Width - 18f, ClientSize.Height - 27));
            }
        }

        /// <summary>
        /// Resolves _languagePreference into _activeLanguage: auto follows Windows through
        /// DetectWindowsLanguage, a supported code is lowercased, and anything else becomes en.
        /// When save is true, the preference itself is persisted rather than the resolved code, so
        /// auto stays auto across runs.
        /// </summary>
        private void ApplyLanguagePreference(bool save)
        {
            if (string.Equals(_languagePreference, AutoLanguage, StringComparison.OrdinalIgnoreCase))
            {
                _activeLanguage = DetectWindowsLanguage();
            }
            else
            {
                _activeLanguage = SupportedLauncherLanguages.Contains(_languagePreference) ? _languagePreference.ToLowerInvariant() : "en";
            }

            if (save)
            {
                SaveLanguagePreference(_languagePreference);
            }

            // Runs on every language change, but it only adds LangSelection=Eng when the key is
            // missing. It never changes an existing game language.
            ApplyGameLanguageToConfig();
            UpdateLanguageUi();
        }

        /// <summary>
        /// Pushes the current string table into every control with translated text, rebuilds the
        /// menu, and invalidates the form so the text drawn in OnPaint changes as well.
        /// </summary>
        private void UpdateLanguageUi()
        {
            Texts t = CurrentTexts;
            _playButton.Text = _starting ? t.Starting : t.Play;
            // With auto active the caption reads like "AUTO · RU  ▾", showing which language auto
            // resolved to.
            _languageButton.Text = string.Equals(_languagePreference, AutoLanguage, StringComparison.OrdinalIgnoreCase)
                ? "AUTO · " + _activeLanguage.ToUpperInvariant() + "  ▾"
                : _activeLanguage.ToUpperInvariant() + "  ▾";
            _settingsButton.Text = t.Settings;
            _settingsTitleLabel.Text = t.SettingsTitle;
            _resolutionLabel.Text = t.Resolution;
            _displayModeLabel.Text = t.DisplayMode;
            _borderlessCheck.Text = t.Borderless;
            _previewLabel.Text = t.Preview;
            _applySettingsButton.Text = t.Apply;
            _cancelSettingsButton.Text = t.Cancel;
            _toolTip.SetToolTip(_languageButton, t.LanguageButtonTip);
            _toolTip.SetToolTip(_settingsButton, t.SettingsTitle);
            // The saved message is translated only while it is showing; an empty label stays
            // empty.
            if (!string.IsNullOrEmpty(_settingsSavedLabel.Text))
            {
                _settingsSavedLabel.Text = t.SettingsSaved;
            }

            // Replacing the items clears the selection. The index is captured first and restored,
            // defaulting to windowed (0) when nothing valid was selected.
            int modeIndex = _displayModeCombo.SelectedIndex;
            _displayModeCombo.Items.Clear();
            _displayModeCombo.Items.Add(t.Windowed);
            _displayModeCombo.Items.Add(t.Fullscreen);
            _displayModeCombo.SelectedIndex = modeIndex >= 0 && modeIndex < 2 ? modeIndex : 0;
            Text = "FenraRio - " + t.LauncherWord;
            RebuildLanguageMenu();
            Invalidate();
        }

        /// <summary>
        /// The auto entry's caption includes the detected Windows language in its own name, for
        /// example "Auto (Windows)  (Русский)" in English on a Russian system. The five explicit
        /// entries are always written in their own language.
        /// </summary>
        private void RebuildLanguageMenu()
        {
            _languageMenu.Items.Clear();
            Texts t = CurrentTexts;
            AddLanguageMenuItem(t.AutoWindows + "  (" + GetNativeLanguageName(DetectWindowsLanguage()) + ")", AutoLanguage);
            _languageMenu.Items.Add(new ToolStripSeparator());
            AddLanguageMenuItem("Русский", "ru");
            AddLanguageMenuItem("English", "en");
            AddLanguageMenuItem("Español", "es");
            AddLanguageMenuItem("Română", "ro");
            AddLanguageMenuItem("简体中文", "zh");
        }

        /// <summary>
        /// Checkmarks compare against the preference, not the active language, so with auto
        /// selected only the auto entry is checked. Tag carries the stored value for the click
        /// handler.
        /// </summary>
        private void AddLanguageMenuItem(string caption, string value)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(caption);
            item.Tag = value;
            item.Checked = string.Equals(_languagePreference, value, StringComparison.OrdinalIgnoreCase);
            item.CheckOnClick = false;
            item.AutoSize = true;
            item.Padding = new Padding(8, 5, 12, 5);
            // A choice persists the preference, reloads the news in the new language, and passes
            // the build and the resolved language to LauncherAlert72.RefreshLanguage.
            item.Click += delegate(object sender, EventArgs args)
            {
                ToolStripMenuItem source = (ToolStripMenuItem)sender;
                _languagePreference = (string)source.Tag;
                ApplyLanguagePreference(true);
                LoadNewsAsync();
                LauncherAlert72.RefreshLanguage(this, _clientBuild, _activeLanguage);
            };
            _languageMenu.Items.Add(item);
        }

        private void ShowLanguageMenu()
        {
            RebuildLanguageMenu();
            // Right-aligns the menu under the button: the anchor is the button's bottom-right
            // corner in screen coordinates, shifted left by the menu's preferred width.
            Point point = _languageButton.PointToScreen(new Point(_languageButton.Width, _languageButton.Height));
            _languageMenu.Show(new Point(point.X - _languageMenu.PreferredSize.Width, point.Y));
        }

        /// <summary>
        /// Disables play and settings while a thread-pool thread fetches the remote build number
        /// with a 5-second timeout. Back on the UI thread, a greater remote build hands over to the
        /// updater. Otherwise, including after any download or parse error, the buttons come back
        /// and the status shows either nothing or the failure text.
        /// </summary>
        private void BeginStartupUpdateCheck()
        {
            if (_startupUpdateCheckStarted || _starting)
            {
                return;
            }

            _startupUpdateCheckStarted = true;
            _startupStatusOverride = CurrentTexts.CheckingUpdates;
            _playButton.Enabled = false;
            _settingsButton.Enabled = false;
            Invalidate();

            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                // -1 means no build was obtained. _clientBuild is never negative, so -1 can never
                // trigger an update.
                int remoteBuild = -1;
                string error = null;
                try
                {
                    // Selects TLS 1.2 for the whole process before connecting.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    using (TimeoutWebClient client = new TimeoutWebClient(5000))
                    {
                        client.Encoding = Encoding.UTF8;
                        client.Headers[HttpRequestHeader.UserAgent] = "FenraRio-Launcher/1.0.4";
                        client.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                        // Appending the current UTC tick count gives every request a distinct
                        // query string. Together with the no-cache header, this keeps a cached
                        // manifest from being returned.
                        string json = client.DownloadString("https://fenrario.example/client/version.json?launcher=" +
                            DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
                        // The manifest is not parsed as JSON; the regex takes the first "build":
                        // digits pair anywhere in the text. A number too large for int fails
                        // TryParse and is treated like a missing one.
                        Match match = Regex.Match(json ?? string.Empty, "\"build\"\\s*:\\s*(\\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                        int value;
                        if (!match.Success || !int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                        {
                            throw new InvalidDataException("Update manifest does not contain a valid build number.");
                        }
                        remoteBuild = value;
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                // SafeUi drops the result if the form has closed in the meantime.
                SafeUi(delegate
                {
                    // Only a strictly greater remote build triggers an update: with local build
                    // 12, remote 12 continues normally and remote 13 starts the updater.
                    if (remoteBuild > _clientBuild)
                    {
                        _startupStatusOverride = CurrentTexts.InstallingUpdate;
                        Invalidate();
                        LaunchStartupUpdaterAndClose(remoteBuild);
                        return;
                    }

                    _playButton.Enabled = true;
                    _settingsButton.Enabled = true;
                    // Empty string clears the override, and OnPaint then falls back to the normal
                    // status line.
                    _startupStatusOverride = string.IsNullOrEmpty(error) ? string.Empty : CurrentTexts.UpdateCheckFailed;
                    Invalidate();
                });
            });
        }

        /// <summary>
        /// Passes the executable path, the install directory, this process's id and the target
        /// build to NativeBootstrap.StartUpdateHelper, then closes the form. If starting the helper
        /// throws, the launcher stays usable and shows the error.
        /// </summary>
        private void LaunchStartupUpdaterAndClose(int targetBuild)
        {
            try
            {
                NativeBootstrap.StartUpdateHelper(Assembly.GetExecutingAssembly().Location, _baseDirectory, Process.GetCurrentProcess().Id, targetBuild);
                // Posting Close through BeginInvoke makes it run after the current handler has
                // returned, not in the middle of it.
                BeginInvoke(new Action(delegate
                {
                    Close();
                }));
            }
            catch (Exception ex)
            {
                _startupStatusOverride = CurrentTexts.UpdateCheckFailed;
                _playButton.Enabled = true;
                _settingsButton.Enabled = true;
                Invalidate();
                MessageBox.Show(CurrentTexts.StartError + Environment.NewLine + ex.Message, "FenraRio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Builds the Apply or Cancel button: primary picks the play button's warm palette,
        /// otherwise a dark neutral one. The nested FlatAppearance initializer sets properties on
        /// the button's existing FlatAppearance object rather than replacing it.
        /// </summary>
        private Button CreateSettingsActionButton(Rectangle bounds, bool primary)
        {
            return new Button
            {
                Bounds = bounds,
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Color.FromArgb(126, 67, 22) : Color.FromArgb(31, 32, 38),
                ForeColor = primary ? Color.FromArgb(255, 241, 213) : Color.FromArgb(226, 226, 226),
                Cursor = Cursors.Hand,
                TabStop = true,
                Font = CreateFont("Segoe UI Semibold", 8.5f, FontStyle.Bold),
                FlatAppearance =
                {
                    BorderColor = primary ? Color.FromArgb(200, 139, 67) : Color.FromArgb(83, 74, 58),
                    BorderSize = 1,
                    MouseOverBackColor = primary ? Color.FromArgb(151, 82, 27) : Color.FromArgb(45, 46, 52),
                    MouseDownBackColor = primary ? Color.FromArgb(105, 54, 16) : Color.FromArgb(24, 25, 30)
                }
            };
        }

        /// <summary>
        /// Produces the combo caption; 1366x768 becomes "1366 × 768   (16:9)".
        /// </summary>
        private static string FormatResolutionName(Size size)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0} × {1}   ({2})",
                size.Width,
                size.Height,
                GetAspectLabel(size));
        }

        /// <summary>
        /// Snaps to a named ratio within 0.03, checking 4:3, 5:4 and 16:9 in that order, and
        /// otherwise prints the ratio to two decimals. 1280x1024 gives 1.25 and so "5:4". 1366x768
        /// gives 1.7786, close enough to 1.7778 for "16:9". A 16:10 size such as 1680x1050 (1.6)
        /// matches none and prints "1.60:1".
        /// </summary>
        private static string GetAspectLabel(Size size)
        {
            double aspect = (double)size.Width / size.Height;
            if (Math.Abs(aspect - (4d / 3d)) < 0.03) return "4:3";
            if (Math.Abs(aspect - (5d / 4d)) < 0.03) return "5:4";
            if (Math.Abs(aspect - (16d / 9d)) < 0.03) return "16:9";
            return aspect.ToString("0.00", CultureInfo.InvariantCulture) + ":1";
        }

        private void ToggleSettingsPanel()
        {
            if (_settingsVisible)
            {
                HideSettingsPanel();
            }
            else
            {
                ShowSettingsPanel();
            }
        }

        /// <summary>
        /// Reloads the current values from Config.ini on every opening, defaulting to Resolution=2,
        /// WindowMode=1 (windowed) and Borderless=0 when a key is missing. WindowMode maps
        /// inversely onto the combo: 0 selects fullscreen (index 1), and any other value selects
        /// windowed (index 0).
        /// </summary>
        private void ShowSettingsPanel()
        {
            int resolutionIndex = ReadWindowConfigInt("Resolution", 2);
            int windowMode = ReadWindowConfigInt("WindowMode", 1);
            int borderless = ReadWindowConfigInt("Borderless", 0);

            // An out-of-range index, such as 9 with eight entries, is shown as entry 2 (1024x768).
            if (resolutionIndex < 0 || resolutionIndex >= ResolutionValues.Length)
            {
                resolutionIndex = 2;
            }

            _resolutionCombo.SelectedIndex = resolutionIndex;
            _displayModeCombo.SelectedIndex = windowMode == 0 ? 1 : 0;
            _borderlessCheck.Checked = borderless != 0;
            _borderlessCheck.Enabled = _displayModeCombo.SelectedIndex == 0;
            // Clearing the saved message here is what keeps UpdateLanguageUi from showing it again
            // on the next opening.
            _settingsSavedLabel.Text = string.Empty;
            _settingsVisible = true;
            _settingsPanel.Visible = true;
            // The panel overlaps the play button, so the button is hidden until HideSettingsPanel
            // shows it again.
            _playButton.Visible = false;
            _settingsPanel.BringToFront();
            UpdateSettingsPreview();
        }

        private void HideSettingsPanel()
        {
            _settingsVisible = false;
            _settingsPanel.Visible = false;
            _playButton.Visible = true;
            Invalidate();
        }

        /// <summary>
        /// Returns the value from the first line anywhere in Config.ini shaped like "key = number",
        /// matched case-insensitively and allowing a minus sign. The section a line belongs to is
        /// not considered. A missing file, no match, an unparsable value or any I/O error gives the
        /// fallback.
        /// </summary>
        private int ReadWindowConfigInt(string key, int fallback)
        {
            try
            {
                if (!File.Exists(_configPath))
                {
                    return fallback;
                }

                string text = File.ReadAllText(_configPath, Encoding.Default);
                // Regex.Escape keeps the key literal, and (?im) makes ^ and $ match at each line
                // while ignoring case.
                Match match = Regex.Match(text, "(?im)^\\s*" + Regex.Escape(key) + "\\s*=\\s*(-?\\d+)\\s*$", RegexOptions.CultureInvariant);
                int value;
                if (match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    return value;
                }
            }
            catch
            {
            }

            return fallback;
        }

        /// <summary>
        /// Gathers the panel state, writes it, and shows the saved message. Any failure, including
        /// a declined elevation, appears in a message box and leaves the panel open.
        /// </summary>
        private void SaveWindowSettings()
        {
            try
            {
                int resolutionIndex = _resolutionCombo.SelectedIndex;
                if (resolutionIndex < 0 || resolutionIndex >= ResolutionValues.Length)
                {
                    resolutionIndex = 2;
                }

                // Anything other than fullscreen (index 1), including no selection, counts as
                // windowed. Borderless is written as 1 only together with windowed.
                bool windowed = _displayModeCombo.SelectedIndex != 1;
                bool borderless = windowed && _borderlessCheck.Checked;
                WriteWindowConfig(resolutionIndex, windowed, borderless);
                _settingsSavedLabel.Text = CurrentTexts.SettingsSaved;
                UpdateSettingsPreview();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "FenraRio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Rewrites Config.ini line by line. It finds the first [Window] header, or appends one if
        /// absent, and finds where that section ends at the next bracketed header or end of file.
        /// It then sets WindowMode, Borderless and Resolution inside that section. Every other line
        /// is kept as read, and the same Encoding.Default is used for reading and writing.
        /// </summary>
        private void WriteWindowConfig(int resolution, bool windowed, bool borderless)
        {
            Encoding encoding = Encoding.Default;
            List<string> lines = new List<string>();
            if (File.Exists(_configPath))
            {
                lines.AddRange(File.ReadAllLines(_configPath, encoding));
            }

            int sectionStart = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                if (string.Equals(lines[i].Trim(), "[Window]", StringComparison.OrdinalIgnoreCase))
                {
                    sectionStart = i;
                    break;
                }
            }

            // When a new section is appended, a blank separator line goes first only if the last
            // line has content, so an existing trailing blank line is not doubled.
            if (sectionStart < 0)
            {
                if (lines.Count > 0 && !string.IsNullOrEmpty(lines[lines.Count - 1]) && lines[lines.Count - 1].Trim().Length > 0)
                {
                    lines.Add(string.Empty);
                }
                sectionStart = lines.Count;
                lines.Add("[Window]");
            }

            int sectionEnd = lines.Count;
            for (int i = sectionStart + 1; i < lines.Count; i++)
            {
                string trimmed = lines[i].Trim();
                if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
                {
                    sectionEnd = i;
                    break;
                }
            }

            // Each call may insert a line and then moves sectionEnd forward by ref, so the next
            // key also lands inside the section. The order of these calls decides the order of
            // newly added keys.
            SetWindowConfigLine(lines, sectionStart, ref sectionEnd, "WindowMode", windowed ? "1" : "0");
            SetWindowConfigLine(lines, sectionStart, ref sectionEnd, "Borderless", borderless ? "1" : "0");
            SetWindowConfigLine(lines, sectionStart, ref sectionEnd, "Resolution", resolution.ToString(CultureInfo.InvariantCulture));

            WriteWindowConfigWithPermissionRepair(lines, encoding);
        }

        /// <summary>
        /// Tries a plain write first; only an UnauthorizedAccessException leads to the elevated
        /// permission change and a single retry. Other exceptions, a refused grant and a failing
        /// retry all propagate to SaveWindowSettings.
        /// </summary>
        private void WriteWindowConfigWithPermissionRepair(List<string> lines, Encoding encoding)
        {
            try
            {
                File.WriteAllLines(_configPath, lines.ToArray(), encoding);
                return;
            }
            catch (UnauthorizedAccessException)
            {
            }

            if (!GrantCurrentUserConfigWriteAccess())
            {
                throw new UnauthorizedAccessException("Cannot write Config.ini. Administrator permission is required.");
            }

            File.WriteAllLines(_configPath, lines.ToArray(), encoding);
        }

        /// <summary>
        /// Runs icacls from the system directory, elevated through the runas verb, to give the
        /// current user's SID modify access to Config.ini, then waits for it to exit. Returns true
        /// only on exit code 0. Declining the elevation prompt returns false, and other start
        /// failures are rethrown.
        /// </summary>
        private bool GrantCurrentUserConfigWriteAccess()
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                if (identity == null || identity.User == null)
                {
                    return false;
                }

                string icaclsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "icacls.exe");
                if (!File.Exists(icaclsPath))
                {
                    return false;
                }

                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = icaclsPath;
                // The "*" prefix tells icacls the principal is a SID string rather than an account
                // name, and (M) is modify access. The path is quoted so spaces in the install
                // directory survive.
                info.Arguments = "\"" + _configPath + "\" /grant *" + identity.User.Value + ":(M)";
                // The runas verb only works through ShellExecute, and it is the verb that raises
                // the elevation prompt.
                info.UseShellExecute = true;
                info.Verb = "runas";
                info.WorkingDirectory = _baseDirectory;
                info.WindowStyle = ProcessWindowStyle.Hidden;

                using (Process process = Process.Start(info))
                {
                    if (process == null)
                    {
                        return false;
                    }
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // 1223 is the Win32 ERROR_CANCELLED code, reported when the user declines the
                // elevation prompt.
                if (ex.NativeErrorCode == 1223)
                {
                    return false;
                }
                throw;
            }
        }

        /// <summary>
        /// Looks only between sectionStart and sectionEnd for a line whose text before the first
        /// "=" equals key, ignoring case and surrounding spaces. The first match is replaced with
        /// "key=value", dropping its original spacing. Lines without "=" are skipped. With no
        /// match, the line is inserted at sectionEnd and the section grows by one.
        /// </summary>
        private static void SetWindowConfigLine(List<string> lines, int sectionStart, ref int sectionEnd, string key, string value)
        {
            for (int i = sectionStart + 1; i < sectionEnd; i++)
            {
                string line = lines[i];
                int separator = line.IndexOf('=');
                if (separator < 0)
                {
                    continue;
                }
                if (string.Equals(line.Substring(0, separator).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    lines[i] = key + "=" + value;
                    return;
                }
            }

            lines.Insert(sectionEnd, key + "=" + value);
            sectionEnd++;
        }

        /// <summary>
        /// Refreshes the text beside the preview. Index 5 in windowed mode with borderless checked
        /// gives four lines: "1366 × 768", "16:9", the Windowed caption and the Borderless caption.
        /// Returns early if the controls do not exist yet.
        /// </summary>
        private void UpdateSettingsPreview()
        {
            if (_resolutionCombo == null || _previewInfoLabel == null)
            {
                return;
            }

            int resolutionIndex = _resolutionCombo.SelectedIndex;
            if (resolutionIndex < 0 || resolutionIndex >= ResolutionValues.Length)
            {
                resolutionIndex = 2;
            }
            Size size = ResolutionValues[resolutionIndex];
            string mode = _displayModeCombo.SelectedIndex == 1 ? CurrentTexts.Fullscreen : CurrentTexts.Windowed;
            string borderless = _displayModeCombo.SelectedIndex == 0 && _borderlessCheck.Checked ? Environment.NewLine + CurrentTexts.Borderless : string.Empty;
            _previewInfoLabel.Text = size.Width.ToString(CultureInfo.InvariantCulture) + " × " + size.Height.ToString(CultureInfo.InvariantCulture) +
                Environment.NewLine + GetAspectLabel(size) + Environment.NewLine + mode + borderless;
            _resolutionPreview.Invalidate();
        }

        /// <summary>
        /// Fits a rectangle with the selected aspect ratio inside the panel, inset 12 pixels at the
        /// sides and 8 at top and bottom, and centres it. The full width is tried first, and the
        /// height is capped when the result is too tall. For 1920x1080 in an area of about 334x50:
        /// 334 / 1.778 = 188 is too tall, so the height becomes 50 and the width round(50 × 1.778)
        /// = 89.
        /// </summary>
        private void PaintResolutionPreview(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            int resolutionIndex = _resolutionCombo.SelectedIndex;
            if (resolutionIndex < 0 || resolutionIndex >= ResolutionValues.Length)
            {
                resolutionIndex = 2;
            }
            Size size = ResolutionValues[resolutionIndex];
            Rectangle area = new Rectangle(12, 8, Math.Max(1, _resolutionPreview.ClientSize.Width - 24), Math.Max(1, _resolutionPreview.ClientSize.Height - 16));
            double aspect = (double)size.Width / size.Height;
            int width = area.Width;
            // Math.Max keeps both sides at least one pixel, so very small panels still get a
            // drawable rectangle.
            int height = Math.Max(1, (int)Math.Round(width / aspect));
            if (height > area.Height)
            {
                height = area.Height;
                width = Math.Max(1, (int)Math.Round(height * aspect));
            }
            Rectangle frame = new Rectangle(area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2, width, height);
            using (Brush screen = new SolidBrush(Color.FromArgb(72, 126, 67, 22)))
            using (Pen border = new Pen(Color.FromArgb(225, 181, 101), 2f))
            using (Pen bg = new Pen(Color.FromArgb(70, 76, 82), 1f))
            {
                e.Graphics.DrawRectangle(bg, area);
                e.Graphics.FillRectangle(screen, frame);
                e.Graphics.DrawRectangle(border, frame);
            }
        }

        /// <summary>
        /// Accepts two forms of Launcher.ini: a "Language=" line anywhere (the form
        /// SaveLanguagePreference writes), or a file whose whole trimmed content is a bare code.
        /// "Language=de" matches neither form and yields auto, as do a missing file, an empty file
        /// and a read error.
        /// </summary>
        private string ReadLanguagePreference()
        {
            try
            {
                if (!File.Exists(_launcherIniPath))
                {
                    return AutoLanguage;
                }

                string text = File.ReadAllText(_launcherIniPath, Encoding.Default).Trim();
                if (string.IsNullOrWhiteSpace(text))
                {
                    return AutoLanguage;
                }

                Match languageLine = Regex.Match(text, "(?im)^\\s*Language\\s*=\\s*(auto|ru|en|es|ro|zh)\\s*$", RegexOptions.CultureInvariant);
                if (languageLine.Success)
                {
                    return languageLine.Groups[1].Value.ToLowerInvariant();
                }

                string trimmed = text.Trim().ToLowerInvariant();
                if (trimmed == "ru" || trimmed == "en" || trimmed == "es" || trimmed == "ro" || trimmed == "zh")
                {
                    return trimmed;
                }
            }
            catch
            {
            }

            return AutoLanguage;
        }

        /// <summary>
        /// Overwrites Launcher.ini with a [Launcher] section holding only the Language line, as
        /// UTF-8. Failures are ignored, so the choice then lasts only for this session.
        /// </summary>
        private void SaveLanguagePreference(string preference)
        {
            try
            {
                string content = "[Launcher]" + Environment.NewLine + "Language=" + preference + Environment.NewLine;
                File.WriteAllText(_launcherIniPath, content, Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries the current UI culture first and the installed UI culture second, each mapped
        /// through MapCultureToLanguage. The invariant culture has an empty name, so it falls
        /// through to the next step. Returns en when neither gives a name.
        /// </summary>
        private string DetectWindowsLanguage()
        {
            try
            {
                CultureInfo current = CultureInfo.CurrentUICulture;
                if (current != null && !string.IsNullOrWhiteSpace(current.Name))
                {
                    return MapCultureToLanguage(current.Name);
                }
            }
            catch
            {
            }

            try
            {
                CultureInfo installed = CultureInfo.InstalledUICulture;
                if (installed != null && !string.IsNullOrWhiteSpace(installed.Name))
                {
                    return MapCultureToLanguage(installed.Name);
                }
            }
            catch
            {
            }

            return "en";
        }

        /// <summary>
        /// Returns the value from the first LangSelection line in Config.ini that holds Eng, Spn,
        /// Por or Rus, matched ignoring case. Returns Eng when the file is missing, no line
        /// matches, or reading fails.
        /// </summary>
        private string GetDesiredGameLanguage()
        {
            try
            {
                if (File.Exists(_configPath))
                {
                    string text = File.ReadAllText(_configPath, Encoding.Default);
                    Match configMatch = Regex.Match(text, "(?im)^\\s*LangSelection\\s*=\\s*(Eng|Spn|Por|Rus)\\s*$", RegexOptions.IgnoreCase);
                    if (configMatch.Success)
                    {
                        return configMatch.Groups[1].Value;
                    }
                }
            }
            catch
            {
            }

            return "Eng";
        }

        /// <summary>
        /// Ensures Config.ini has a LangSelection line. If a valid line exists, nothing changes;
        /// otherwise LangSelection=Eng is appended on its own line. A missing Config.ini is not
        /// created, and errors are ignored.
        /// </summary>
        private void ApplyGameLanguageToConfig()
        {
            try
            {
                if (!File.Exists(_configPath))
                {
                    return;
                }

                Encoding fileEncoding = Encoding.Default;
                string text = File.ReadAllText(_configPath, fileEncoding);
                if (Regex.IsMatch(text, "(?im)^\\s*LangSelection\\s*=\\s*(Eng|Spn|Por|Rus)\\s*$"))
                {
                    return;
                }

                // Adds a line break first when the file does not end with one, so the new key does
                // not join the last line.
                if (!text.EndsWith(Environment.NewLine))
                {
                    text += Environment.NewLine;
                }
                text += "LangSelection=Eng" + Environment.NewLine;
                File.WriteAllText(_configPath, text, fileEncoding);
            }
            catch
            {
            }
        }

        /// <summary>
        /// True when the OS reports version 6.1. StartGame uses it to choose the direct main.exe
        /// launch.
        /// </summary>
        private static bool IsWindows7()
        {
            Version v = Environment.OSVersion.Version;
            return v.Major == 6 && v.Minor == 1;
        }

        /// <summary>
        /// Copies Data/Local/NPCName_&lt;lang&gt;.txt over NPCName(kor).txt for the game language
        /// in Config.ini; LangSelection=Rus copies NPCName_Rus.txt. Nothing happens when that
        /// language file is missing, and errors are ignored.
        /// </summary>
        private void SyncNpcLanguageForDirectLaunch()
        {
            try
            {
                string localDirectory = Path.Combine(Path.Combine(_baseDirectory, "Data"), "Local");
                string desired = GetDesiredGameLanguage();
                string selectedNpc = Path.Combine(localDirectory, "NPCName_" + desired + ".txt");
                string korNpc = Path.Combine(localDirectory, "NPCName(kor).txt");
                if (File.Exists(selectedNpc))
                {
                    File.Copy(selectedNpc, korNpc, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Puts the UI into its starting state, ensures Config.ini has a LangSelection line,
        /// refreshes the online count, then launches. On Windows 6.1 it syncs the NPC name file and
        /// starts main.exe itself; otherwise NativeBootstrap.StartGameBridge gets the executable
        /// path and install directory. Success closes the launcher, while any exception restores
        /// the buttons and shows the error.
        /// </summary>
        private void StartGame(object sender, EventArgs e)
        {
            if (_starting)
            {
                return;
            }

            _starting = true;
            ApplyGameLanguageToConfig();
            // Runs synchronously on the UI thread, so the launch waits for it. Its request uses a
            // 2.5-second timeout, and any failure is swallowed.
            RefreshOnlineCountFromWebsite();
            // Called after _starting is set, so the play button switches to the Starting text.
            UpdateLanguageUi();
            _playButton.Enabled = false;
            _languageButton.Enabled = false;

            try
            {
                if (IsWindows7())
                {
                    SyncNpcLanguageForDirectLaunch();
                    string mainPath = Path.Combine(_baseDirectory, "main.exe");
                    if (!File.Exists(mainPath))
                    {
                        throw new FileNotFoundException("main.exe was not found.", mainPath);
                    }
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = mainPath,
                        WorkingDirectory = _baseDirectory,
                        UseShellExecute = true
                    });
                }
                else
                {
                    NativeBootstrap.StartGameBridge(Assembly.GetExecutingAssembly().Location, _baseDirectory);
                }
                // Reached only when the launch call returned without throwing.
                BeginInvoke(new Action(delegate { Close(); }));
            }
            catch (Exception ex)
            {
                _starting = false;
                _playButton.Enabled = true;
                _languageButton.Enabled = true;
                UpdateLanguageUi();
                MessageBox.Show(CurrentTexts.StartError + Environment.NewLine + ex.Message, "FenraRio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Copies the embedded image into a new Bitmap before the stream is disposed, because a
        /// GDI+ image loaded from a stream needs that stream to stay open. Returns null when the
        /// resource is missing or unreadable.
        /// </summary>
        private Image LoadBackground()
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FenraRio.LauncherBackground.png"))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    using (Image image = Image.FromStream(stream))
                    {
                        return new Bitmap(image);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// If constructing the preferred font throws, uses the system message-box font family at
        /// the same size and style instead.
        /// </summary>
        private static Font CreateFont(string preferredName, float size, FontStyle style)
        {
            try
            {
                return new Font(preferredName, size, style, GraphicsUnit.Point);
            }
            catch
            {
                return new Font(SystemFonts.MessageBoxFont.FontFamily, size, style, GraphicsUnit.Point);
            }
        }

        /// <summary>
        /// Centres text both ways inside bounds. Null text draws an empty string instead of
        /// throwing.
        /// </summary>
        private static void DrawCentered(Graphics graphics, string text, Font font, Brush brush, Rectangle bounds)
        {
            using (StringFormat format = new StringFormat())
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                graphics.DrawString(text ?? string.Empty, font, brush, bounds, format);
            }
        }

        /// <summary>
        /// Names each launcher language in itself, for the menu's auto caption and the language
        /// summary. Null or unknown codes give English.
        /// </summary>
        private static string GetNativeLanguageName(string language)
        {
            switch ((language ?? "en").ToLowerInvariant())
            {
                case "ru": return "Русский";
                case "es": return "Español";
                case "ro": return "Română";
                case "zh": return "简体中文";
                default: return "English";
            }
        }

        /// <summary>
        /// Turns a LangSelection value into the current language's word for it. Only the exact
        /// values "Rus" and "Spn" have their own labels; everything else shows the English label.
        /// </summary>
        private static string GetGameLanguageLabel(string selection, Texts t)
        {
            switch (selection)
            {
                case "Rus": return t.GameRussian;
                case "Spn": return t.GameSpanish;
                default: return t.GameEnglish;
            }
        }

        /// <summary>
        /// Releases the objects kept in fields that are not child controls. Controls added to
        /// Controls are disposed by base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_background != null) _background.Dispose();
                if (_languageMenu != null) _languageMenu.Dispose();
                if (_toolTip != null) _toolTip.Dispose();
                if (_titleFont != null) _titleFont.Dispose();
                if (_subtitleFont != null) _subtitleFont.Dispose();
                if (_statusFont != null) _statusFont.Dispose();
                if (_footerFont != null) _footerFont.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the five string tables. Every table must fill every field, and LanguageInfo must
        /// keep both the {0} and {1} placeholders, because OnPaint passes it to string.Format.
        /// </summary>
        private static Dictionary<string, Texts> BuildTexts()
        {
            Dictionary<string, Texts> dict = new Dictionary<string, Texts>(StringComparer.OrdinalIgnoreCase);
            // The English table is required, because CurrentTexts falls back to it.
            dict["en"] = new Texts
            {
                Play = "PLAY", Settings = "SETTINGS",
                SettingsTitle = "Game settings",
                Resolution = "Resolution",
                DisplayMode = "Display mode",
                Windowed = "Windowed",
                Fullscreen = "Fullscreen",
                Borderless = "Borderless",
                Preview = "Live preview",
                Apply = "APPLY",
                Cancel = "CANCEL",
                SettingsSaved = "Saved to Config.ini",
                CheckingUpdates = "Checking for client updates...",
                InstallingUpdate = "A new build is available. Installing update...",
                UpdateCheckFailed = "Update check unavailable. You can still play.",
                Starting = "STARTING…",
                Status = "Updates and file checks run before launch.",
                Footer = "Classic MU Online",
                AutoWindows = "Auto (Windows)",
                LanguageButtonTip = "Launcher language. Auto follows the Windows display language.",
                LauncherWord = "launcher",
                LanguageInfo = "Launcher: {0}   •   Game: {1}",
                GameEnglish = "English", GameRussian = "Russian", GameSpanish = "Spanish",
                MissingLauncherScript = "FenraRioLauncher.ps1 was not found.",
                StartError = "The launcher could not start the game."
            };
            dict["ru"] = new Texts
            {
                Play = "ИГРАТЬ", Settings = "НАСТРОЙКИ",
                SettingsTitle = "Настройки игры",
                Resolution = "Разрешение",
                DisplayMode = "Режим экрана",
                Windowed = "Оконный",
                Fullscreen = "Полный экран",
                Borderless = "Без рамки",
                Preview = "Предпросмотр",
                Apply = "ПРИМЕНИТЬ",
                Cancel = "ОТМЕНА",
                SettingsSaved = "Сохранено в Config.ini",
                CheckingUpdates = "Проверка обновлений клиента...",
                InstallingUpdate = "Доступен новый build. Устанавливаем обновление...",
                UpdateCheckFailed = "Не удалось проверить обновления. Игру всё равно можно запустить.",
                Starting = "ЗАПУСК…",
                Status = "Перед запуском проверяются обновления и файлы клиента.",
                Footer = "Классический MU Online",
                AutoWindows = "Авто (Windows)",
                LanguageButtonTip = "Язык лаунчера. Авто использует язык интерфейса Windows.",
                LauncherWord = "лаунчер",
                LanguageInfo = "Лаунчер: {0}   •   Игра: {1}",
                GameEnglish = "Английский", GameRussian = "Русский", GameSpanish = "Испанский",
                MissingLauncherScript = "Файл FenraRioLauncher.ps1 не найден.",
                StartError = "Не удалось запустить игру."
            };
            dict["es"] = new Texts
            {
                Play = "JUGAR", Settings = "AJUSTES",
                SettingsTitle = "Ajustes del juego",
                Resolution = "Resolución",
                DisplayMode = "Modo de pantalla",
                Windowed = "Ventana",
                Fullscreen = "Pantalla completa",
                Borderless = "Sin bordes",
                Preview = "Vista previa",
                Apply = "APLICAR",
                Cancel = "CANCELAR",
                SettingsSaved = "Guardado en Config.ini",
                CheckingUpdates = "Buscando actualizaciones del cliente...",
                InstallingUpdate = "Hay una nueva build. Instalando actualización...",
                UpdateCheckFailed = "No se pudieron comprobar las actualizaciones. Aún puedes jugar.",
                Starting = "INICIANDO…",
                Status = "Las actualizaciones y los archivos se comprueban antes de iniciar.",
                Footer = "MU Online clásico",
                AutoWindows = "Automático (Windows)",
                LanguageButtonTip = "Idioma del launcher. Automático sigue el idioma de Windows.",
                LauncherWord = "launcher",
                LanguageInfo = "Launcher: {0}   •   Juego: {1}",
                GameEnglish = "Inglés", GameRussian = "Ruso", GameSpanish = "Español",
                MissingLauncherScript = "No se encontró FenraRioLauncher.ps1.",
                StartError = "No se pudo iniciar el juego."
            };
            dict["ro"] = new Texts
            {
                Play = "JOACĂ", Settings = "SETĂRI",
                SettingsTitle = "Setări joc",
                Resolution = "Rezoluție",
                DisplayMode = "Mod afișare",
                Windowed = "Fereastră",
                Fullscreen = "Ecran complet",
                Borderless = "Fără margini",
                Preview = "Previzualizare",
                Apply = "APLICĂ",
                Cancel = "ANULEAZĂ",
                SettingsSaved = "Salvat în Config.ini",
                CheckingUpdates = "Se verifică actualizările clientului...",
                InstallingUpdate = "Este disponibil un build nou. Se instalează actualizarea...",
                UpdateCheckFailed = "Actualizările nu au putut fi verificate. Jocul poate fi pornit în continuare.",
                Starting = "SE PORNEȘTE…",
                Status = "Actualizările și fișierele sunt verificate înainte de pornire.",
                Footer = "MU Online clasic",
                AutoWindows = "Automat (Windows)",
                LanguageButtonTip = "Limba launcherului. Modul automat urmează limba de afișare din Windows.",
                LauncherWord = "launcher",
                LanguageInfo = "Launcher: {0}   •   Joc: {1}",
                GameEnglish = "Engleză", GameRussian = "Rusă", GameSpanish = "Spaniolă",
                MissingLauncherScript = "Fișierul FenraRioLauncher.ps1 nu a fost găsit.",
                StartError = "Jocul nu a putut fi pornit."
            };
            dict["zh"] = new Texts
            {
                Play = "开始游戏", Settings = "设置",
                SettingsTitle = "游戏设置",
                Resolution = "分辨率",
                DisplayMode = "显示模式",
                Windowed = "窗口模式",
                Fullscreen = "全屏",
                Borderless = "无边框",
                Preview = "实时预览",
                Apply = "应用",
                Cancel = "取消",
                SettingsSaved = "已保存到 Config.ini",
                CheckingUpdates = "正在检查客户端更新...",
                InstallingUpdate = "发现新版本，正在安装更新...",
                UpdateCheckFailed = "无法检查更新，仍然可以启动游戏。",
                Starting = "正在启动…",
                Status = "启动前会检查更新和游戏文件。",
                Footer = "经典 MU Online",
                AutoWindows = "自动（Windows）",
                LanguageButtonTip = "启动器语言。自动模式会跟随 Windows 显示语言。",
                LauncherWord = "启动器",
                LanguageInfo = "启动器：{0}   •   游戏：{1}",
                GameEnglish = "英语", GameRussian = "俄语", GameSpanish = "西班牙语",
                MissingLauncherScript = "找不到 FenraRioLauncher.ps1。",
                StartError = "无法启动游戏。"
            };
            return dict;
        }

        /// <summary>
        /// Reads client-version.json next to the launcher with two regexes instead of a JSON
        /// parser. The first quoted "version" string replaces the default version text, and the
        /// first "build" number sets _clientBuild. Each field is optional, and a missing file or
        /// any error keeps the defaults.
        /// </summary>
        private void LoadClientVersionInfo()
        {
            try
            {
                string path = Path.Combine(_baseDirectory, "client-version.json");
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path, Encoding.UTF8);
                    Match versionMatch = Regex.Match(json, "\\\"version\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"", RegexOptions.IgnoreCase);
                    Match buildMatch = Regex.Match(json, "\\\"build\\\"\\s*:\\s*(\\d+)", RegexOptions.IgnoreCase);
                    if (versionMatch.Success && !string.IsNullOrWhiteSpace(versionMatch.Groups[1].Value))
                    {
                        _clientVersionText = versionMatch.Groups[1].Value.Trim();
                    }
                    int build;
                    if (buildMatch.Success && int.TryParse(buildMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out build))
                    {
                        _clientBuild = build;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads two bytes at an absolute position in the machine's byte order and throws
        /// EndOfStreamException on a short read.
        /// </summary>
        private static ushort ReadUInt16At(FileStream stream, long position)
        {
            byte[] buffer = new byte[2];
            stream.Position = position;
            if (stream.Read(buffer, 0, buffer.Length) != buffer.Length) throw new EndOfStreamException();
            return BitConverter.ToUInt16(buffer, 0);
        }

        /// <summary>
        /// Same as ReadUInt16At, for four bytes.
        /// </summary>
        private static uint ReadUInt32At(FileStream stream, long position)
        {
            byte[] buffer = new byte[4];
            stream.Position = position;
            if (stream.Read(buffer, 0, buffer.Length) != buffer.Length) throw new EndOfStreamException();
            return BitConverter.ToUInt32(buffer, 0);
        }

        /// <summary>
        /// Writes the online count into Main.dll as a 2-byte little-endian value placed one byte
        /// after the first zero-terminated "FENRARIO_ONLINE_V1" marker. It does nothing when the
        /// file is missing, when no marker exists, or when the marker occurs more than once, so an
        /// ambiguous file is never written.
        /// </summary>
        private void PatchMainDllOnlineCount(ushort online)
        {
            string mainDll = Path.Combine(_baseDirectory, "Main.dll");
            if (!File.Exists(mainDll))
            {
                return;
            }

            byte[] markerBytes = Encoding.ASCII.GetBytes("FENRARIO_ONLINE_V1");
            // The whole file is read into memory for the search. The later write opens the file
            // for writing and changes only the two count bytes.
            byte[] bytes = File.ReadAllBytes(mainDll);
            int markerIndex = -1;
            // The upper bound keeps i at most Length - 22, so the terminator at i + 18 and the
            // count bytes at i + 20 and i + 21 always lie inside the file.
            for (int i = 0; i <= bytes.Length - markerBytes.Length - 4; i++)
            {
                bool same = true;
                for (int j = 0; j < markerBytes.Length; j++)
                {
                    if (bytes[i + j] != markerBytes[j])
                    {
                        same = false;
                        break;
                    }
                }
                // Requiring a zero byte right after the marker excludes occurrences that are only
                // the start of a longer string.
                if (same && bytes[i + markerBytes.Length] == 0)
                {
                    if (markerIndex != -1)
                    {
                        return;
                    }
                    markerIndex = i;
                }
            }
            if (markerIndex < 0)
            {
                return;
            }

            // The value goes after the terminator and one more byte. For a marker at index 100 the
            // marker fills 100–117, the terminator is 118, and the count is written at 120–121.
            int offsetPosition = markerIndex + markerBytes.Length + 2;
            byte[] onlineBytes = BitConverter.GetBytes(online);
            // FileShare.Read lets other readers keep the file open during the write. If another
            // process holds it open for writing, the open fails, and RefreshOnlineCountFromWebsite
            // swallows the exception.
            using (FileStream stream = new FileStream(mainDll, FileMode.Open, FileAccess.Write, FileShare.Read))
            {
                stream.Position = offsetPosition;
                stream.Write(onlineBytes, 0, onlineBytes.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// Downloads a plain-text integer with a 2.5-second timeout and patches it into Main.dll
        /// when it parses and fits in 0 to 65535. A reply of " 142\n" trims to 142 and is written,
        /// while "70000" or non-numeric text leaves the file unchanged. Every exception is
        /// swallowed so the launch continues.
        /// </summary>
        private void RefreshOnlineCountFromWebsite()
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                string value;
                using (TimeoutWebClient client = new TimeoutWebClient(2500))
                {
                    client.Encoding = Encoding.ASCII;
                    client.Headers[HttpRequestHeader.UserAgent] = "FenraRio-Launcher/1.0.4";
                    value = client.DownloadString("https://fenrario.example/client/online.php");
                }
                int online;
                if (int.TryParse((value ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out online))
                {
                    if (online >= 0 && online <= ushort.MaxValue)
                    {
                        PatchMainDllOnlineCount((ushort)online);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets the news header, link text and loading message for the active language. These
        /// strings live here rather than in BuildTexts, with English as the default.
        /// </summary>
        private void UpdateNewsLanguageUi()
        {
            string header = "NEWS";
            string link = "All news →";
            string loading = "Loading news…";

            switch ((_activeLanguage ?? "en").ToLowerInvariant())
            {
                case "ru": header = "НОВОСТИ"; link = "Все новости →"; loading = "Загрузка новостей…"; break;
                case "es": header = "NOTICIAS"; link = "Todas →"; loading = "Cargando noticias…"; break;
                case "ro": header = "NOUTĂȚI"; link = "Toate →"; loading = "Se încarcă noutățile…"; break;
                case "zh": header = "新闻"; link = "全部新闻 →"; loading = "正在加载新闻…"; break;
                default: break;
            }

            _newsHeader.Text = header;
            _allNewsLink.Text = link;
            _newsStatus.Text = loading;
        }

        /// <summary>
        /// Localized message for the news area after a failed or empty load.
        /// </summary>
        private string NewsUnavailableText()
        {
            switch ((_activeLanguage ?? "en").ToLowerInvariant())
            {
                case "ru": return "Не удалось загрузить новости. Игра всё равно доступна.";
                case "es": return "No se pudieron cargar las noticias. El juego sigue disponible.";
                case "ro": return "Noutățile nu au putut fi încărcate. Jocul rămâne disponibil.";
                case "zh": return "暂时无法加载新闻。游戏仍可正常启动。";
                default: return "News could not be loaded. The game is still available.";
            }
        }

        /// <summary>
        /// Puts the panel into its loading state and fetches the news on a thread-pool thread with
        /// a 4.5-second timeout. Returns early after disposal or before the handle exists, because
        /// results must come back through BeginInvoke. A Chinese launcher requests English news.
        /// </summary>
        private void LoadNewsAsync()
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            UpdateNewsLanguageUi();
            _newsStatus.Visible = true;
            for (int i = 0; i < _newsLinks.Length; i++)
            {
                _newsLinks[i].Visible = false;
                _newsDates[i].Visible = false;
            }

            // The increment happens on the UI thread before the request starts, so any earlier
            // request still running now carries a lower number.
            int generation = Interlocked.Increment(ref _newsLoadGeneration);
            string language = (_activeLanguage ?? "en").ToLowerInvariant();
            if (language == "zh")
            {
                language = "en";
            }

            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // The query carries the escaped language and asks for the line-based text
                    // format that ParseNewsPayload reads.
                    string url = "https://fenrario.example/client/launcher-news.php?lang=" + Uri.EscapeDataString(language) + "&format=txt";
                    string responseText;
                    using (TimeoutWebClient client = new TimeoutWebClient(4500))
                    {
                        client.Encoding = Encoding.ASCII;
                        client.Headers[HttpRequestHeader.UserAgent] = "FenraRio-Launcher/1.0.4";
                        responseText = client.DownloadString(url);
                    }

                    NewsItem[] items = ParseNewsPayload(responseText);
                    // Parsing happens off the UI thread; only the finished array is passed to
                    // ApplyNews.
                    SafeUi(delegate { ApplyNews(generation, items); });
                }
                catch
                {
                    SafeUi(delegate
                    {
                        // The error text is shown only if no newer load has started since this
                        // one.
                        if (generation == _newsLoadGeneration)
                        {
                            _newsStatus.Text = NewsUnavailableText();
                            _newsStatus.Visible = true;
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Posts action to the UI thread only while the form is alive and has a handle. Otherwise,
        /// or if BeginInvoke throws because the handle is going away, the action is dropped
        /// silently. Callers cannot count on it running.
        /// </summary>
        private void SafeUi(Action action)
        {
            try
            {
                if (!IsDisposed && !Disposing && IsHandleCreated)
                {
                    BeginInvoke(action);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ignores stale generations, then fills up to three rows. Each title is
        /// whitespace-collapsed and shortened to 72 characters, the date is shown as day.month
        /// above the year, and the URL goes into Tag. With zero items, the status label shows the
        /// unavailable message instead of rows. A failure while formatting one item falls back to a
        /// generic title for that row only.
        /// </summary>
        private void ApplyNews(int generation, NewsItem[] items)
        {
            if (generation != _newsLoadGeneration)
            {
                return;
            }

            // Capped by both the three rows and the number of items; a null array counts as zero
            // items.
            int count = Math.Min(_newsLinks.Length, items != null ? items.Length : 0);
            _newsStatus.Visible = count == 0;
            if (count == 0)
            {
                _newsStatus.Text = NewsUnavailableText();
            }

            for (int i = 0; i < _newsLinks.Length; i++)
            {
                if (i >= count)
                {
                    _newsLinks[i].Visible = false;
                    _newsDates[i].Visible = false;
                    continue;
                }

                NewsItem item = items[i];
                try
                {
                    string title = ShortenNewsTitle(DecodeNewsTitle(item), 72);
                    string dateText = FormatNewsDate(item.date);
                    if (string.IsNullOrWhiteSpace(title)) title = "FenraRio news";
                    _newsLinks[i].Text = title;
                    _newsLinks[i].Tag = item.url;
                    _newsDates[i].Text = dateText;
                }
                catch
                {
                    _newsLinks[i].Text = "FenraRio news";
                    _newsLinks[i].Tag = item != null ? item.url : null;
                    _newsDates[i].Text = string.Empty;
                }
                _newsLinks[i].Visible = true;
                _newsDates[i].Visible = true;
            }
        }

        private sealed class NewsResponse
        {
            public bool ok { get; set; }
            public NewsItem[] items { get; set; }
        }

        /// <summary>
        /// date holds Unix seconds, as read by FormatNewsDate. DecodeNewsTitle prefers title_b64
        /// when it is set, while ParseNewsPayload stores text that is already decoded in title.
        /// </summary>
        private sealed class NewsItem
        {
            public int id { get; set; }
            public string title { get; set; }
            public string title_b64 { get; set; }
            public long date { get; set; }
            public string url { get; set; }
        }

        /// <summary>
        /// WebClient has no timeout setting of its own. This override applies the same millisecond
        /// value to every request it creates, and to the read/write timeout of HTTP requests.
        /// </summary>
        internal class TimeoutWebClient : WebClient
        {
            private readonly int _timeout;

            public TimeoutWebClient(int timeout)
            {
                _timeout = timeout;
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                request.Timeout = _timeout;
                HttpWebRequest http = request as HttpWebRequest;
                if (http != null)
                {
                    http.ReadWriteTimeout = _timeout;
                }
                return request;
            }
        }

        /// <summary>
        /// Each line must have exactly three "|"-separated parts: Unix seconds, a base64 UTF-8
        /// title and a base64 UTF-8 URL. A line with a bad number, invalid base64, a blank title, a
        /// non-https URL or a fourth part is skipped. Parsing stops after three accepted items, and
        /// blank input gives an empty array.
        /// </summary>
        private static NewsItem[] ParseNewsPayload(string payload)
        {
            List<NewsItem> items = new List<NewsItem>();
            if (string.IsNullOrWhiteSpace(payload))
            {
                return items.ToArray();
            }

            // Accepts both CRLF and LF endings; RemoveEmptyEntries drops empty lines.
            string[] lines = payload.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                string[] parts = line.Split('|');
                long dateValue;
                if (parts.Length != 3 || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out dateValue))
                {
                    continue;
                }

                try
                {
                    // Invalid base64 throws FormatException, which the catch below turns into
                    // skipping just this line.
                    string title = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
                    string url = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));
                    if (string.IsNullOrWhiteSpace(title) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    items.Add(new NewsItem { title = title.Trim(), date = dateValue, url = url });
                    if (items.Count >= 3)
                    {
                        break;
                    }
                }
                catch
                {
                }
            }

            return items.ToArray();
        }

        /// <summary>
        /// Prefers the base64 title when present and decodable, then falls back to the plain title,
        /// then to an empty string.
        /// </summary>
        private static string DecodeNewsTitle(NewsItem item)
        {
            if (item == null)
            {
                return string.Empty;
            }
            if (!string.IsNullOrWhiteSpace(item.title_b64))
            {
                try
                {
                    return Encoding.UTF8.GetString(Convert.FromBase64String(item.title_b64));
                }
                catch
                {
                }
            }
            return item.title ?? string.Empty;
        }

        /// <summary>
        /// Collapses runs of whitespace into single spaces. When the text is longer than max, it
        /// keeps max - 1 characters, trims trailing spaces and adds an ellipsis, so the result
        /// never exceeds max. With max 72, an 80-character title keeps its first 71 characters plus
        /// "…". Blank input becomes a dash.
        /// </summary>
        private static string ShortenNewsTitle(string value, int max)
        {
            string text = string.IsNullOrWhiteSpace(value) ? "—" : Regex.Replace(value.Trim(), "\\s+", " ");
            if (text.Length <= max)
            {
                return text;
            }
            return text.Substring(0, Math.Max(1, max - 1)).TrimEnd() + "…";
        }

        /// <summary>
        /// Converts Unix seconds to UTC, adds a fixed three hours rather than using the local time
        /// zone, and formats as day.month, a line break, then the year. 0 becomes 03:00 on 1
        /// January 1970 and prints "01.01" above "1970". Values outside DateTime's range give an
        /// empty string.
        /// </summary>
        private static string FormatNewsDate(long unixSeconds)
        {
            try
            {
                DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                dt = dt.AddSeconds(unixSeconds);
                dt = dt.AddHours(3);
                return dt.ToString("dd.MM\nyyyy", CultureInfo.InvariantCulture);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The URL comes from the Tag set in ApplyNews. A Tag that is not a string passes null, and
        /// OpenExternalUrl ignores null.
        /// </summary>
        private void NewsLabelClicked(object sender, EventArgs e)
        {
            Label label = sender as Label;
            OpenExternalUrl(label != null ? label.Tag as string : null);
        }

        /// <summary>
        /// Only https URLs are opened, which covers the news links, the all-news link and the
        /// notice's details link; anything else does nothing.
        /// </summary>
        internal static void OpenExternalUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            try
            {
                // UseShellExecute lets the shell open the URL with its registered handler. Any
                // error from the shell is swallowed.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Colour overrides for the professional renderer, so the language menu's background,
        /// hover, borders, separators and check boxes match the form's palette.
        /// </summary>
        private sealed class DarkColorTable : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground { get { return Color.FromArgb(31, 32, 38); } }
            public override Color ImageMarginGradientBegin { get { return Color.FromArgb(31, 32, 38); } }
            public override Color ImageMarginGradientMiddle { get { return Color.FromArgb(31, 32, 38); } }
            public override Color ImageMarginGradientEnd { get { return Color.FromArgb(31, 32, 38); } }
            public override Color MenuItemSelected { get { return Color.FromArgb(65, 56, 43); } }
            public override Color MenuItemBorder { get { return Color.FromArgb(135, 101, 57); } }
            public override Color MenuBorder { get { return Color.FromArgb(83, 74, 58); } }
            public override Color SeparatorDark { get { return Color.FromArgb(76, 68, 55); } }
            public override Color SeparatorLight { get { return Color.FromArgb(45, 46, 52); } }
            public override Color CheckBackground { get { return Color.FromArgb(126, 67, 22); } }
            public override Color CheckSelectedBackground { get { return Color.FromArgb(151, 82, 27); } }
            public override Color CheckPressedBackground { get { return Color.FromArgb(105, 54, 16); } }
        }

        /// <summary>
        /// Forces light item text, brighter when hovered, and replaces the default border with a
        /// single one-pixel rectangle in the menu border colour.
        /// </summary>
        private sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
        {
            public DarkMenuRenderer() : base(new DarkColorTable()) {}
            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                e.TextColor = e.Item.Selected ? Color.FromArgb(255, 239, 203) : Color.FromArgb(238, 238, 238);
                base.OnRenderItemText(e);
            }

            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
            {
                using (Pen pen = new Pen(Color.FromArgb(83, 74, 58)))
                {
                    // Width - 1 and Height - 1 keep the right and bottom edges inside the strip,
                    // because DrawRectangle draws one pixel beyond the given size.
                    e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
                }
            }
        }
    }
}
