/*
 * Loads the launcher assembly once by name and keeps in static fields what every test needs: the
 * form, bootstrap and notice types, the install folder beside the assembly, the served folder
 * named by an environment variable, and the per-user data folder. Reset clears what an earlier
 * test left, Install and Serve place input files, and Create or Open build a form; Get, Call,
 * Click and PickLanguage reach private members by name, and PumpUntil runs the message loop until
 * an asynchronous step is done.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Reaches the launcher's own classes by reflection, and the folders that the tests fill: the
/// install folder beside FenraRio.exe and the folder that the site stand-in serves.
/// </summary>
internal static class Launcher
{
    /// <summary>
    /// Public and private, static and instance together, so a single lookup by name finds any field
    /// or method whatever its access.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    internal static readonly Assembly App = Assembly.Load("FenraRio");
    /// <summary>
    /// The '+' is how reflection names a nested type; passing true makes a missing type throw as
    /// soon as this class initialises.
    /// </summary>
    internal static readonly Type FormType = App.GetType("FenraRioLauncher+LauncherForm", true);
    internal static readonly Type Bootstrap = App.GetType("NativeBootstrap", true);
    internal static readonly Type Alert = App.GetType("LauncherAlert72", true);
    internal static readonly string InstallDir = Path.GetDirectoryName(App.Location);
    /// <summary>
    /// The variable must name the served folder; Reset combines it into paths before any test runs.
    /// </summary>
    internal static readonly string SiteDir = Environment.GetEnvironmentVariable("FENRARIO_SITE_DIR");
    internal static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenraRio");

    internal static void Reset()
    {
        foreach (string name in new[] { "client-version.json", "Config.ini", "Launcher.ini", "Main.dll", "FenraRioGame.log" })
        {
            File.Delete(Path.Combine(InstallDir, name));
        }
        Directory.CreateDirectory(Path.Combine(SiteDir, "client"));
        foreach (string file in Directory.GetFiles(SiteDir, "*", SearchOption.AllDirectories))
        {
            File.Delete(file);
        }
        // Removing the dismissal record makes a notice show again in every test.
        File.Delete(Path.Combine(DataDir, "launcher-alert-dismissed.txt"));
        // With the UI culture fixed to en-US, an automatic language choice resolves to English
        // unless a test changes the culture.
        Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
    }

    internal static string Install(string name, string content = null)
    {
        string path = Path.Combine(InstallDir, name);
        if (content != null)
        {
            File.WriteAllText(path, content);
        }
        return path;
    }

    internal static void Serve(string name, string content)
    {
        File.WriteAllText(Path.Combine(SiteDir, "client", name), content);
    }

    internal static Form Create()
    {
        // True lets Activator use the form's non-public parameterless constructor.
        return (Form)Activator.CreateInstance(FormType, true);
    }

    /// <summary>Shows a new launcher and pumps its Shown work until the update check is over.</summary>
    internal static Form Open()
    {
        Form form = Create();
        form.Show();
        // Returns only once the update check has started and the settings button is enabled, which
        // the tests treat as the end of the startup work.
        PumpUntil(() => Get<bool>(form, "_startupUpdateCheckStarted") && Get<Button>(form, "_settingsButton").Enabled);
        return form;
    }

    internal static T Get<T>(object target, string field)
    {
        Type type = target as Type ?? target.GetType();
        // A Type target means a static field, read with a null instance; anything else is read
        // from the object itself.
        return (T)type.GetField(field, Any).GetValue(target is Type ? null : target);
    }

    internal static object Call(Type type, object target, string method, params object[] args)
    {
        return type.GetMethod(method, Any).Invoke(target, args);
    }

    internal static void Click(Form form, string button)
    {
        Get<Button>(form, button).PerformClick();
    }

    internal static void PickLanguage(Form form, string code)
    {
        Click(form, "_languageButton");
        Get<ContextMenuStrip>(form, "_languageMenu").Items.Cast<ToolStripItem>().First(item => code.Equals(item.Tag)).PerformClick();
    }

    internal static void PumpUntil(Func<bool> done)
    {
        // Twenty seconds at most; each pass handles pending window messages and then sleeps 20 ms
        // before asking again.
        DateTime deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The launcher did not get there in time.");
            }
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
