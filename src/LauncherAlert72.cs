/*
 * Downloads a JSON notice on a thread-pool thread, filters it by build range and language, and
 * shows it as a panel covering the owner form below a 58-pixel top strip. LoadAndShowAsync does
 * the download and parsing off the UI thread, then uses BeginInvoke so ShowOverlay runs on the
 * form's thread, builds the controls and stores them, with the raw JSON, in static fields.
 * RefreshLanguage re-parses that stored JSON to retranslate an open overlay. HideOverlay removes
 * the overlay, restores the owner's key handling and clears every static field. Closing through
 * the close button, the skip button or Escape writes the alert id to a local file, so an alert
 * with RememberDismissal set and the same id is skipped on later loads.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class LauncherAlert72
{
    private const string AlertUrl = "https://fenrario.example/client/launcher-alert.json";

    /// <summary>
    /// Parsed and cleaned notice; Parse always fills Button with text, leaves ButtonUrl null when
    /// the link is rejected, and sets RememberDismissal only when Id is non-empty.
    /// </summary>
    private sealed class AlertData
    {
        internal string Id;
        internal string Language;
        internal string Title;
        internal string Message;
        internal string Button;
        internal string ButtonUrl;
        internal bool RememberDismissal;
    }

    /// <summary>
    /// Static state describing the single overlay currently open, written only by ShowOverlay and
    /// HideOverlay; a new ShowOverlay replaces whatever overlay was open before, even on another
    /// form.
    /// </summary>
    private static Form _owner;
    private static Panel _overlay;
    private static Panel _card;
    private static Label _titleLabel;
    private static Label _messageLabel;
    private static Button _detailsButton;
    private static Button _skipButton;
    private static Button _closeButton;
    /// <summary>
    /// Raw downloaded text kept so RefreshLanguage can rebuild the alert for another language
    /// without downloading again.
    /// </summary>
    private static string _activeJson;
    private static int _activeBuild;
    private static AlertData _currentAlert;
    /// <summary>
    /// The owner's KeyPreview value from before ShowOverlay forced it on; HideOverlay puts it back.
    /// </summary>
    private static bool _previousKeyPreview;

    /// <summary>
    /// Returns at once; every failure in the background work is logged and swallowed, and nothing
    /// is shown when Parse returns null or the alert id was dismissed before.
    /// </summary>
    internal static void LoadAndShowAsync(Form owner, int build, string language)
    {
        if (owner == null || owner.IsDisposed)
        {
            return;
        }

        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                string json;
                // This assignment replaces the process-wide protocol setting with TLS 1.2 alone,
                // so it also applies to other requests made later in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (Build72Security.StrictWebClient client = new Build72Security.StrictWebClient(4500))
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.UserAgent] = "FenraRio-Launcher/1.0.5 Build73";
                    client.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                    // The tick count makes every request URL unique, which together with the
                    // no-cache header keeps caches from returning an older copy.
                    json = client.DownloadString(AlertUrl + "?v=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
                }

                Log("download ok; build=" + build.ToString(CultureInfo.InvariantCulture) + "; lang=" + language + "; bytes=" + json.Length.ToString(CultureInfo.InvariantCulture));
                AlertData alert = Parse(json, build, language);
                if (alert == null)
                {
                    Log("parse returned null");
                    return;
                }

                // Checked before marshaling, so a dismissed alert causes no work on the UI thread.
                if (IsRemembered(alert))
                {
                    Log("dismissal remembered; id=" + alert.Id);
                    return;
                }

                Log("parsed alert; id=" + alert.Id + "; language=" + alert.Language);

                try
                {
                    // BeginInvoke throws when the form's handle is not available, so it has its
                    // own catch to log that case apart from download and parse failures.
                    owner.BeginInvoke((Action)delegate
                    {
                        // The form can be closed between queuing and running this delegate, so its
                        // state is checked again on the UI thread.
                        if (owner.IsDisposed || owner.Disposing)
                        {
                            return;
                        }

                        ShowOverlay(owner, json, build, alert);
                    });
                }
                catch (Exception invokeEx)
                {
                    Log("BeginInvoke failed: " + invokeEx.GetType().Name + ": " + invokeEx.Message);
                }
            }
            catch (Exception ex)
            {
                Log("load failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Acts only while an overlay is open on this same form. The stored JSON is parsed with the new
    /// language, so a key such as title_es that is missing falls back to title_en. If the alert no
    /// longer qualifies, for example because the build is now outside the range, the overlay closes
    /// without recording a dismissal. The dismissal file is not consulted here.
    /// </summary>
    internal static void RefreshLanguage(Form owner, int build, string language)
    {
        if (owner == null || owner.IsDisposed || _overlay == null || _overlay.IsDisposed)
        {
            return;
        }

        if (!object.ReferenceEquals(_owner, owner) || String.IsNullOrEmpty(_activeJson))
        {
            return;
        }

        AlertData alert = Parse(_activeJson, build, language);
        if (alert == null)
        {
            Log("refresh language parsed null; build=" + build.ToString(CultureInfo.InvariantCulture) + "; lang=" + language);
            HideOverlay(false);
            return;
        }

        Log("refresh language; build=" + build.ToString(CultureInfo.InvariantCulture) + "; lang=" + alert.Language);
        _currentAlert = alert;
        UpdateOverlayText(alert);
    }

    private static void ShowOverlay(Form owner, string json, int build, AlertData alert)
    {
        // Removing any earlier overlay first unhooks its KeyDown handler and restores KeyPreview,
        // so the handler is never attached twice and the next line saves the form's own value, not
        // the forced true.
        HideOverlay(false);

        _owner = owner;
        _activeJson = json;
        _activeBuild = build;
        _currentAlert = alert;
        _previousKeyPreview = owner.KeyPreview;
        // With KeyPreview on, the form's KeyDown sees Escape even while a child control has focus.
        owner.KeyPreview = true;
        owner.KeyDown += OwnerKeyDown;

        Panel overlay = new Panel();
        // The overlay starts at y = 58 and fills the rest of the client area; with a 960x540
        // client area it gets bounds 0, 58, 960, 482. The anchors keep it stretched when the form
        // is resized.
        overlay.Bounds = new Rectangle(0, 58, owner.ClientSize.Width, owner.ClientSize.Height - 58);
        overlay.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        overlay.BackColor = Color.FromArgb(11, 12, 15);
        overlay.TabStop = false;

        Panel card = new Panel();
        // The card has fixed size and position at creation and is anchored on all four sides, so
        // on resize it grows with the overlay and keeps the margins it had when created.
        card.Bounds = new Rectangle(62, 28, 836, 420);
        card.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        card.BackColor = Color.FromArgb(24, 25, 30);
        card.BorderStyle = BorderStyle.FixedSingle;

        Label kicker = new Label();
        kicker.Bounds = new Rectangle(38, 24, 650, 24);
        kicker.Text = "FENRARIO NOTICE";
        kicker.ForeColor = Color.FromArgb(225, 181, 101);
        kicker.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        kicker.TextAlign = ContentAlignment.MiddleLeft;

        Label title = new Label();
        title.Bounds = new Rectangle(42, 66, 752, 68);
        title.ForeColor = Color.FromArgb(255, 239, 203);
        title.Font = new Font("Segoe UI", 20f, FontStyle.Bold);
        title.TextAlign = ContentAlignment.MiddleLeft;

        Label message = new Label();
        message.Bounds = new Rectangle(44, 142, 744, 170);
        message.ForeColor = Color.FromArgb(232, 232, 232);
        message.Font = new Font("Segoe UI", 11f, FontStyle.Regular);
        message.TextAlign = ContentAlignment.MiddleLeft;

        // Details and skip sit side by side in a row from x = 42 to x = 794; UpdateOverlayText
        // moves skip to x = 242 when there is no link, which centres 352 pixels in that 752-pixel
        // row.
        Button details = CreateActionButton(new Rectangle(42, 338, 352, 50), true);
        Button skip = CreateActionButton(new Rectangle(442, 338, 352, 50), false);
        
        Button close = new Button();
        close.Bounds = new Rectangle(784, 16, 34, 34);
        // The button has no text; its Paint handler draws two crossing lines from (10,10) to
        // (24,24) and from (24,10) to (10,24), an X centred on pixel 17 of the 34-pixel square.
        close.Text = String.Empty;
        close.FlatStyle = FlatStyle.Flat;
        close.FlatAppearance.BorderSize = 0;
        close.BackColor = Color.FromArgb(24, 25, 30);
        close.Cursor = Cursors.Hand;
        close.TabStop = true;
        close.Paint += delegate (object s, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen p = new Pen(Color.FromArgb(224, 224, 228), 2.2f))
            {
                p.StartCap = LineCap.Round;
                p.EndCap = LineCap.Round;
                e.Graphics.DrawLine(p, 10, 10, 24, 24);
                e.Graphics.DrawLine(p, 24, 10, 10, 24);
            }
        };
        close.MouseEnter += delegate
        {
            close.BackColor = Color.FromArgb(48, 49, 57);
        };
        close.MouseLeave += delegate
        {
            close.BackColor = Color.FromArgb(24, 25, 30);
        };
        // Close, skip and Escape all hide with remember set, but Remember writes only for alerts
        // whose RememberDismissal is true.
        close.Click += delegate
        {
            HideOverlay(true);
        };

        // Details does not close the overlay; it reads _currentAlert at click time, so a link
        // changed by RefreshLanguage is the one opened. The link is passed to
        // Build72Security.OpenTrustedUrl.
        details.Click += delegate
        {
            AlertData current = _currentAlert;
            if (current != null && !String.IsNullOrEmpty(current.ButtonUrl))
            {
                Build72Security.OpenTrustedUrl(current.ButtonUrl);
            }
        };

        skip.Click += delegate
        {
            HideOverlay(true);
        };

        card.Controls.Add(kicker);
        card.Controls.Add(title);
        card.Controls.Add(message);
        card.Controls.Add(details);
        card.Controls.Add(skip);
        card.Controls.Add(close);
        overlay.Controls.Add(card);
        owner.Controls.Add(overlay);
        // BringToFront places the overlay above the form's existing controls in z-order.
        overlay.BringToFront();

        // The fields are assigned before UpdateOverlayText, which finds the labels and buttons
        // only through them.
        _overlay = overlay;
        _card = card;
        _titleLabel = title;
        _messageLabel = message;
        _detailsButton = details;
        _skipButton = skip;
        _closeButton = close;

        UpdateOverlayText(alert);
        // Keyboard focus starts on the skip button rather than on the details button.
        skip.Focus();
    }

    /// <summary>
    /// Makes a bordered flat button; primary gives the amber colours used for details, otherwise
    /// the grey ones used for skip. Text is set later by UpdateOverlayText.
    /// </summary>
    private static Button CreateActionButton(Rectangle bounds, bool primary)
    {
        Button button = new Button();
        button.Bounds = bounds;
        button.Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold);
        button.FlatStyle = FlatStyle.Flat;
        button.Cursor = Cursors.Hand;
        button.TabStop = true;
        if (primary)
        {
            button.BackColor = Color.FromArgb(146, 76, 24);
            button.ForeColor = Color.FromArgb(255, 244, 220);
            button.FlatAppearance.BorderColor = Color.FromArgb(215, 151, 76);
        }
        else
        {
            button.BackColor = Color.FromArgb(40, 41, 48);
            button.ForeColor = Color.FromArgb(236, 236, 236);
            button.FlatAppearance.BorderColor = Color.FromArgb(92, 94, 104);
        }
        return button;
    }

    /// <summary>
    /// Used for the first display and for each language refresh; the details button is hidden when
    /// the alert has no link, and skip is moved to match.
    /// </summary>
    private static void UpdateOverlayText(AlertData alert)
    {
        if (alert == null || _overlay == null || _overlay.IsDisposed)
        {
            return;
        }

        if (_titleLabel != null)
        {
            _titleLabel.Text = alert.Title;
        }

        if (_messageLabel != null)
        {
            _messageLabel.Text = alert.Message;
        }

        if (_detailsButton != null)
        {
            _detailsButton.Text = alert.Button;
            _detailsButton.Visible = !String.IsNullOrEmpty(alert.ButtonUrl);
        }

        if (_skipButton != null)
        {
            _skipButton.Text = SkipText(alert.Language);
            _skipButton.Bounds = String.IsNullOrEmpty(alert.ButtonUrl)
                ? new Rectangle(242, 338, 352, 50)
                : new Rectangle(442, 338, 352, 50);
        }
    }

    /// <summary>
    /// Receives a language already reduced by NormalizeLanguage; any other code returns the English
    /// text.
    /// </summary>
    private static string SkipText(string language)
    {
        switch ((language ?? "en").ToLowerInvariant())
        {
            case "ru": return "Пропустить";
            case "es": return "Omitir";
            case "ro": return "Omite";
            case "zh": return "跳过";
            default: return "Skip";
        }
    }

    /// <summary>
    /// Only Escape is handled; SuppressKeyPress keeps the key from also reaching the focused
    /// control.
    /// </summary>
    private static void OwnerKeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape && _overlay != null && !_overlay.IsDisposed)
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            HideOverlay(true);
        }
    }

    /// <summary>
    /// Works when nothing is open: each step is skipped by its null check and the fields are simply
    /// reset. The dismissal is written first, while _currentAlert is still set, and the key handler
    /// is removed before the panel is disposed.
    /// </summary>
    private static void HideOverlay(bool remember)
    {
        Log("hide overlay; remember=" + remember.ToString());
        AlertData alert = _currentAlert;
        Form owner = _owner;

        if (remember && alert != null)
        {
            Remember(alert);
        }

        if (owner != null && !owner.IsDisposed)
        {
            try { owner.KeyDown -= OwnerKeyDown; } catch { }
            try { owner.KeyPreview = _previousKeyPreview; } catch { }
        }

        if (_overlay != null)
        {
            try
            {
                if (owner != null && !owner.IsDisposed)
                {
                    owner.Controls.Remove(_overlay);
                }
                // Disposing the panel also disposes its child controls, including the card and
                // buttons.
                _overlay.Dispose();
            }
            catch { }
        }

        _overlay = null;
        _card = null;
        _titleLabel = null;
        _messageLabel = null;
        _detailsButton = null;
        _skipButton = null;
        _closeButton = null;
        _owner = null;
        _currentAlert = null;
        _activeJson = null;
        _activeBuild = 0;
    }

    /// <summary>
    /// Returns null when "enabled" is missing or false, when the build lies outside min_build to
    /// max_build (0 means no bound), or when the title or message is empty after cleaning. With
    /// min_build 70 and max_build 0, build 72 passes and build 69 returns null.
    /// </summary>
    private static AlertData Parse(string json, int build, string language)
    {
        if (!JsonBool(json, "enabled", false))
        {
            return null;
        }

        int min = JsonInt(json, "min_build", 0);
        int max = JsonInt(json, "max_build", 0);
        if (min > 0 && build < min)
        {
            return null;
        }
        if (max > 0 && build > max)
        {
            return null;
        }

        string lang = NormalizeLanguage(language);
        string title = Localized(json, "title", lang);
        string message = Localized(json, "message", lang);
        string button = Localized(json, "button", lang);
        string url = JsonString(json, "button_url");
        string id = Clean(JsonString(json, "id"), 80);
        // When the key is absent, dismissals are remembered by default.
        bool remember = JsonBool(json, "remember_dismissal", true);

        title = Clean(title, 140);
        message = CleanMultiline(message, 1400);
        button = Clean(button, 48);
        if (String.IsNullOrEmpty(title) || String.IsNullOrEmpty(message))
        {
            return null;
        }

        // A link rejected by Build72Security.IsTrustedHttpsUrl is dropped, which hides the details
        // button.
        if (!Build72Security.IsTrustedHttpsUrl(url))
        {
            url = null;
        }

        // Without an id nothing could match in the dismissal file, so RememberDismissal is forced
        // off when Id is empty.
        return new AlertData
        {
            Id = id,
            Language = lang,
            Title = title,
            Message = message,
            Button = String.IsNullOrEmpty(button) ? DetailsText(lang) : button,
            ButtonUrl = url,
            RememberDismissal = remember && !String.IsNullOrEmpty(id)
        };
    }

    private static string DetailsText(string language)
    {
        switch ((language ?? "en").ToLowerInvariant())
        {
            case "ru": return "Подробнее";
            case "es": return "Más información";
            case "ro": return "Detalii";
            case "zh": return "了解更多";
            default: return "Learn more";
        }
    }

    /// <summary>
    /// Trims and lower-cases, so " RU " becomes "ru", while an unlisted code such as "de", or null,
    /// becomes "en".
    /// </summary>
    private static string NormalizeLanguage(string value)
    {
        string lang = (value ?? "en").Trim().ToLowerInvariant();
        if (lang == "ru" || lang == "en" || lang == "es" || lang == "ro" || lang == "zh")
        {
            return lang;
        }
        return "en";
    }

    /// <summary>
    /// Looks up key_lang first, then key_en; for "ro" with no title_ro the English title is used,
    /// and null results when neither exists.
    /// </summary>
    private static string Localized(string json, string key, string lang)
    {
        string value = JsonString(json, key + "_" + lang);
        if (String.IsNullOrEmpty(value))
        {
            value = JsonString(json, key + "_en");
        }
        return value;
    }

    private static string JsonString(string json, string key)
    {
        Match m = Regex.Match(json ?? String.Empty, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!m.Success)
        {
            return null;
        }

        try
        {
            return Regex.Unescape(m.Groups[1].Value.Replace("\\/", "/"));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only an unquoted integer literal matches; for "min_build": 70.5 the digits stop at the dot
    /// and 70 is returned, while a quoted number or a value too large for Int32 gives the fallback.
    /// </summary>
    private static int JsonInt(string json, string key, int fallback)
    {
        Match m = Regex.Match(json ?? String.Empty, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(-?\\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        int value;
        return m.Success && Int32.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
            ? value
            : fallback;
    }

    /// <summary>
    /// Only unquoted true or false in any letter case match; a quoted "true" gives the fallback.
    /// </summary>
    private static bool JsonBool(string json, string key, bool fallback)
    {
        Match m = Regex.Match(json ?? String.Empty, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(true|false)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!m.Success)
        {
            return fallback;
        }
        return String.Equals(m.Groups[1].Value, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims, removes every control character (including line breaks and tabs) and DEL, then cuts
    /// to at most max characters.
    /// </summary>
    private static string Clean(string value, int max)
    {
        if (String.IsNullOrEmpty(value))
        {
            return String.Empty;
        }

        string result = Regex.Replace(value.Trim(), @"[\x00-\x1F\x7F]", String.Empty);
        if (result.Length > max)
        {
            result = result.Substring(0, max);
        }
        return result;
    }

    /// <summary>
    /// Turns \r\n and lone \r into \n, then removes the other control characters but keeps tab and
    /// newline, trims and cuts to at most max characters.
    /// </summary>
    private static string CleanMultiline(string value, int max)
    {
        if (String.IsNullOrEmpty(value))
        {
            return String.Empty;
        }

        string result = value.Replace("\r\n", "\n").Replace("\r", "\n");
        result = Regex.Replace(result, @"[\x00-\x08\x0B\x0C\x0E-\x1F\x7F]", String.Empty).Trim();
        if (result.Length > max)
        {
            result = result.Substring(0, max);
        }
        return result;
    }

    /// <summary>
    /// Each call appends one timestamped line in local time; any file error is ignored, so logging
    /// never raises an exception to callers.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenraRio");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "launcher-alert.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + (message ?? String.Empty) + Environment.NewLine, Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// The folder is created on each read of the property, and a failure there is ignored.
    /// </summary>
    private static string DismissPath
    {
        get
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenraRio");
            try { Directory.CreateDirectory(dir); } catch { }
            return Path.Combine(dir, "launcher-alert-dismissed.txt");
        }
    }

    /// <summary>
    /// Matches only the id written last, exactly and case-sensitively after trimming, so a stored
    /// "a1" does not match an alert id "A1"; read errors count as not remembered.
    /// </summary>
    private static bool IsRemembered(AlertData alert)
    {
        if (!alert.RememberDismissal)
        {
            return false;
        }
        try
        {
            return File.Exists(DismissPath) && String.Equals(File.ReadAllText(DismissPath, Encoding.UTF8).Trim(), alert.Id, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Overwrites the file, so dismissing one id forgets any id dismissed before it; write errors
    /// are ignored.
    /// </summary>
    private static void Remember(AlertData alert)
    {
        if (!alert.RememberDismissal)
        {
            return;
        }
        try { File.WriteAllText(DismissPath, alert.Id, Encoding.UTF8); }
        catch { }
    }
}
