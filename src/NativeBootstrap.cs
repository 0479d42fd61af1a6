/*
 * Runs one executable in two helper modes, chosen from its command line: a self-updater and a game
 * bridge. StartUpdateHelper and StartGameBridge copy the running launcher into a fresh temp folder
 * and start that copy with flags, and TryRun in the copy routes those flags to RunNativeUpdate or
 * RunGameBridge. The update path waits for the launcher to exit, then fetches a manifest,
 * downloads and hash-checks a ZIP, extracts it through the Windows shell, copies it over the
 * install folder, confirms the installed build and relaunches. Small regex readers stand in for a
 * JSON parser, and every argument is exchanged as flag/value pairs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class NativeBootstrap
{
    private const string ManifestUrl = "https://fenrario.example/client/version.json";

    /// <summary>
    /// Returns true only when a helper mode was recognised and has run; false for no arguments or
    /// unknown ones, so normal startup can continue.
    /// </summary>
    public static bool TryRun(string[] args)
    {
        if (args == null || args.Length == 0)
        {
            return false;
        }

        if (HasArg(args, "--native-update"))
        {
            RunNativeUpdate(args);
            return true;
        }

        if (HasArg(args, "--game-bridge"))
        {
            RunGameBridge(args);
            return true;
        }

        return false;
    }

    public static void StartUpdateHelper(string launcherPath, string workingDirectory, int waitPid, int targetBuild)
    {
        // A GUID-named folder gives each helper its own location, so the helper executes from its
        // copy rather than from launcherPath.
        var helperRoot = Path.Combine(Path.GetTempPath(), "FenraRioNativeUpdate-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(helperRoot);
        var helperPath = Path.Combine(helperRoot, "FenraRioUpdater.exe");
        File.Copy(launcherPath, helperPath, true);

        // A .NET executable reads its settings from "<exe>.config" beside it, so the copy needs
        // the config renamed to match.
        var config = launcherPath + ".config";
        if (File.Exists(config))
        {
            File.Copy(config, helperPath + ".config", true);
        }

        var psi = new ProcessStartInfo();
        psi.FileName = helperPath;
        // Produces, for example, --native-update --wait-pid 4312 --target-build 57 --working-dir
        // "C:\Game" --helper-root "C:\Temp\..."; GetArg later reads each value as the token after
        // its flag.
        psi.Arguments = "--native-update --wait-pid " + waitPid.ToString(CultureInfo.InvariantCulture) +
                        " --target-build " + targetBuild.ToString(CultureInfo.InvariantCulture) +
                        " --working-dir \"" + workingDirectory + "\" --helper-root \"" + helperRoot + "\"";
        psi.WorkingDirectory = helperRoot;
        // The "runas" verb below only takes effect through the shell, which is why UseShellExecute
        // is true.
        psi.UseShellExecute = true;
        psi.WindowStyle = ProcessWindowStyle.Hidden;

        // Elevation is requested only when a throwaway file cannot be written into the install
        // folder, so installs in user-writable folders update without a prompt.
        if (!CanWriteDirectory(workingDirectory))
        {
            psi.Verb = "runas";
        }

        Process.Start(psi);
    }

    public static void StartGameBridge(string launcherPath, string workingDirectory)
    {
        var helperRoot = Path.Combine(Path.GetTempPath(), "FenraRioGameBridge-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(helperRoot);
        var helperPath = Path.Combine(helperRoot, "FenraRioBridge.exe");
        File.Copy(launcherPath, helperPath, true);

        var config = launcherPath + ".config";
        if (File.Exists(config))
        {
            File.Copy(config, helperPath + ".config", true);
        }

        var psi = new ProcessStartInfo();
        psi.FileName = helperPath;
        psi.Arguments = "--game-bridge --working-dir \"" + workingDirectory + "\" --helper-root \"" + helperRoot + "\"";
        psi.WorkingDirectory = helperRoot;
        psi.UseShellExecute = true;
        psi.WindowStyle = ProcessWindowStyle.Hidden;
        Process.Start(psi);
    }

    private static void RunGameBridge(string[] args)
    {
        var workingDirectory = GetArg(args, "--working-dir");
        if (string.IsNullOrEmpty(workingDirectory))
        {
            return;
        }

        var gamePath = Path.Combine(workingDirectory, "FenraRioGame.exe");
        if (!File.Exists(gamePath))
        {
            return;
        }

        // The named mutex is created without initial ownership, and its handle stays open until
        // the game process exits and the finally block closes it.
        Mutex gameMutex = null;
        try
        {
            gameMutex = new Mutex(false, @"FenraRioGate_7F31A9D2");
            var psi = new ProcessStartInfo();
            psi.FileName = gamePath;
            psi.WorkingDirectory = workingDirectory;
            psi.UseShellExecute = true;
            var process = Process.Start(psi);
            if (process != null)
            {
                // Blocks this helper for the whole game session; the mutex is released only after
                // this returns.
                process.WaitForExit();
            }
        }
        finally
        {
            if (gameMutex != null)
            {
                gameMutex.Close();
            }
        }
    }

    private static void RunNativeUpdate(string[] args)
    {
        // Missing or non-numeric values become 0: pid 0 skips the wait, and target build 0 accepts
        // any manifest build and any installed build.
        var pid = ParseInt(GetArg(args, "--wait-pid"), 0);
        var targetBuild = ParseInt(GetArg(args, "--target-build"), 0);
        var workingDir = GetArg(args, "--working-dir");

        if (string.IsNullOrEmpty(workingDir) || !Directory.Exists(workingDir))
        {
            return;
        }

        // Gives the launcher up to 30 seconds to exit so its files can be overwritten; after the
        // timeout the update proceeds anyway.
        WaitForProcessExit(pid, 30000);

        var tempRoot = Path.Combine(Path.GetTempPath(), "FenraRioNativePayload-" + Guid.NewGuid().ToString("N"));
        var zipPath = Path.Combine(tempRoot, "update.zip");
        var extractPath = Path.Combine(tempRoot, "files");

        try
        {
            Directory.CreateDirectory(tempRoot);
            Directory.CreateDirectory(extractPath);

            var manifest = DownloadManifest();
            // A manifest older than the requested build, or one missing the package URL or hash,
            // aborts the update before anything is downloaded.
            if (manifest.Build < targetBuild || string.IsNullOrEmpty(manifest.PackageUrl) || string.IsNullOrEmpty(manifest.Sha256))
            {
                throw new InvalidDataException("Invalid update manifest.");
            }

            DownloadFile(manifest.PackageUrl, zipPath);
            // GetSha256 yields uppercase hex, so the comparison ignores case to accept a lowercase
            // hash in the manifest.
            if (!string.Equals(GetSha256(zipPath), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Update SHA-256 verification failed.");
            }

            ExtractZipWithShell(zipPath, extractPath);
            var payloadRoot = FindPayloadRoot(extractPath);
            if (string.IsNullOrEmpty(payloadRoot))
            {
                throw new InvalidDataException("Update payload is invalid.");
            }

            CopyPayload(payloadRoot, workingDir);
            // Legacy files are removed only after the new payload has been copied in.
            CleanupLegacyFiles(workingDir);

            // ReadBuild returns 0 when the file is missing, so with a target above 0 a payload
            // that did not place client-version.json at the root fails here.
            var installedBuild = ReadBuild(Path.Combine(workingDir, "client-version.json"));
            if (installedBuild < targetBuild)
            {
                throw new InvalidDataException("Update installation verification failed.");
            }

            var launcher = Path.Combine(workingDir, "FenraRio.exe");
            if (File.Exists(launcher))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = launcher,
                    WorkingDirectory = workingDir,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            try
            {
                MessageBox.Show("FenraRio could not update automatically.\r\n\r\n" + ex.Message +
                    "\r\n\r\nDownload the latest Setup from https://fenrario.example/downloads/",
                    "FenraRio Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch
            {
            }
        }
        finally
        {
            // The temp payload folder is deleted on success and failure alike, and errors while
            // deleting are ignored.
            try
            {
                if (Directory.Exists(tempRoot))
                {
                    Directory.Delete(tempRoot, true);
                }
            }
            catch
            {
            }
        }
    }

    private static Manifest DownloadManifest()
    {
        // Assigning the property replaces the process-wide protocol set with TLS 1.2 alone, for
        // this and every later connection.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // The current tick count makes each request URL unique, so a cache keyed on the URL cannot
        // return an earlier manifest.
        var url = ManifestUrl + "?native=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
        using (var client = new WebClient())
        {
            client.Encoding = Encoding.UTF8;
            client.Headers[HttpRequestHeader.UserAgent] = "FenraRio-NativeUpdater/1.0.4";
            var json = client.DownloadString(url);
            var manifest = new Manifest();
            manifest.Build = ParseJsonInt(json, "build");
            manifest.PackageUrl = ParseJsonString(json, "package_url");
            manifest.Sha256 = ParseJsonString(json, "package_sha256");
            // The hash is read from "package_sha256" first and from "sha256" only when the first
            // key is absent or empty.
            if (string.IsNullOrEmpty(manifest.Sha256))
            {
                manifest.Sha256 = ParseJsonString(json, "sha256");
            }
            return manifest;
        }
    }

    private static void DownloadFile(string url, string destination)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        using (var client = new WebClient())
        {
            client.Headers[HttpRequestHeader.UserAgent] = "FenraRio-NativeUpdater/1.0.4";
            client.DownloadFile(url, destination);
        }
    }

    private static void ExtractZipWithShell(string zipPath, string destination)
    {
        var shellType = Type.GetTypeFromProgID("Shell.Application");
        if (shellType == null)
        {
            throw new InvalidOperationException("Windows ZIP support is unavailable.");
        }

        var shell = Activator.CreateInstance(shellType);
        // Shell folder objects for the ZIP and for the target folder; a null result means the
        // shell could not open that path.
        var source = shellType.InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shell, new object[] { zipPath });
        var target = shellType.InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shell, new object[] { destination });
        if (source == null || target == null)
        {
            throw new InvalidDataException("Cannot open the update ZIP.");
        }

        // The length of every file in the archive, by the path the shell extracts it to.
        var expected = new Dictionary<string, long>();
        using (var archive = ZipFile.OpenRead(zipPath))
        {
            foreach (var entry in archive.Entries)
            {
                // Directory entries have an empty Name, because their FullName ends in a slash, so
                // only files are tracked.
                if (entry.Name.Length > 0)
                {
                    expected[Path.Combine(destination, entry.FullName)] = entry.Length;
                }
            }
        }

        var items = source.GetType().InvokeMember("Items", BindingFlags.InvokeMethod, null, source, null);
        target.GetType().InvokeMember("CopyHere", BindingFlags.InvokeMethod, null, target, new object[] { items, 4 | 16 });

        // CopyHere returns before extraction finishes, so completion is inferred by polling, for up
        // to five minutes, for client-version.json and for every file of the archive at its full
        // length with no writer left on it.
        var deadline = DateTime.UtcNow.AddMinutes(5);
        while (DateTime.UtcNow < deadline)
        {
            // Extraction counts as finished only when client-version.json exists somewhere under
            // the destination and every tracked file checks out.
            var files = Directory.GetFiles(destination, "client-version.json", SearchOption.AllDirectories);
            if (files.Length > 0 && IsExtractionComplete(expected))
            {
                return;
            }
            Thread.Sleep(250);
        }

        throw new TimeoutException("Update extraction timed out.");
    }

    /// <summary>
    /// Checks every file from the archive listing and returns false at the first one that is
    /// missing, has the wrong length or cannot be opened exclusively.
    /// </summary>
    private static bool IsExtractionComplete(Dictionary<string, long> expected)
    {
        foreach (var pair in expected)
        {
            // A file the shell is still writing is shorter than its entry or still open, and an
            // open that shares nothing then fails.
            try
            {
                using (var stream = new FileStream(pair.Key, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    if (stream.Length != pair.Value)
                    {
                        return false;
                    }
                }
            }
            catch (IOException)
            {
                // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
                // files not yet created also count as incomplete.
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Picks the folder that holds client-version.json: the extraction root itself, or else the
    /// folder of the first match in a recursive search, which handles archives that wrap everything
    /// in one top folder.
    /// </summary>
    private static string FindPayloadRoot(string extractPath)
    {
        var direct = Path.Combine(extractPath, "client-version.json");
        if (File.Exists(direct))
        {
            return extractPath;
        }

        var found = Directory.GetFiles(extractPath, "client-version.json", SearchOption.AllDirectories);
        if (found.Length == 0)
        {
            return null;
        }

        return Path.GetDirectoryName(found[0]);
    }

    private static void CopyPayload(string sourceRoot, string destinationRoot)
    {
        foreach (var dir in Directory.GetDirectories(sourceRoot, "*", SearchOption.AllDirectories))
        {
            // Strips the source prefix: with sourceRoot "C:\t\files\pkg",
            // "C:\t\files\pkg\data\maps" becomes "data\maps" and is recreated under
            // destinationRoot, empty folders included.
            var relative = dir.Substring(sourceRoot.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            Directory.CreateDirectory(Path.Combine(destinationRoot, relative));
        }

        foreach (var file in Directory.GetFiles(sourceRoot, "*", SearchOption.AllDirectories))
        {
            // Any file named Config.ini, at any depth and in any letter case, is never copied, so
            // an existing one in the install folder keeps its contents.
            if (string.Equals(Path.GetFileName(file), "Config.ini", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var relative = file.Substring(sourceRoot.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var destinationFile = Path.Combine(destinationRoot, relative);
            var dir = Path.GetDirectoryName(destinationFile);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // Files already present are overwritten; install files that are not in the payload
            // stay in place.
            File.Copy(file, destinationFile, true);
        }
    }

    private static void CleanupLegacyFiles(string workingDirectory)
    {
        var legacy = new[]
        {
            "FenraRioLauncher.ps1",
            "Start FenraRio.cmd",
            "FenraRio Launcher.vbs",
            "FenraRioOverlay.exe",
            "MuHelper.dll",
            "MuHelper.ini",
            "MuHelper.log"
        };

        foreach (var item in legacy)
        {
            // Each deletion is attempted on its own, so one locked or protected file does not stop
            // the rest.
            try
            {
                var path = Path.Combine(workingDirectory, item);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }

    private static int ReadBuild(string path)
    {
        if (!File.Exists(path))
        {
            return 0;
        }

        var json = File.ReadAllText(path, Encoding.UTF8);
        return ParseJsonInt(json, "build");
    }

    private static int ParseJsonInt(string json, string name)
    {
        // Takes the first "name": digits pair, with case-insensitive key matching: {"build": 42}
        // gives 42, while a negative, quoted or overflowing value gives 0.
        var match = Regex.Match(json ?? string.Empty, "\\\"" + Regex.Escape(name) + "\\\"\\s*:\\s*(\\d+)", RegexOptions.IgnoreCase);
        int value;
        if (!match.Success || !int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
        {
            return 0;
        }
        return value;
    }

    private static string ParseJsonString(string json, string name)
    {
        // Captures the text between the first pair of quotes after the key; a value that contains
        // an escaped quote is cut short at it, and only the "\/" escape is undone.
        var match = Regex.Match(json ?? string.Empty, "\\\"" + Regex.Escape(name) + "\\\"\\s*:\\s*\\\"([^\\\"]*)\\\"", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return null;
        }
        return match.Groups[1].Value.Replace("\\/", "/");
    }

    private static string GetSha256(string path)
    {
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(path))
        {
            // BitConverter produces "AB-01-…", so removing the dashes leaves 64 uppercase hex
            // characters.
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
        }
    }

    private static bool CanWriteDirectory(string path)
    {
        var temp = Path.Combine(path, ".fenrario-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // Any failure here, including a missing directory, makes the method return false.
            File.WriteAllBytes(temp, new byte[] { 1 });
            File.Delete(temp);
            return true;
        }
        catch
        {
            try
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch
            {
            }
            return false;
        }
    }

    private static void WaitForProcessExit(int pid, int timeoutMs)
    {
        if (pid <= 0)
        {
            return;
        }

        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                // GetProcessById throws once the process is gone, and the catch treats that the
                // same as an exit.
                var process = Process.GetProcessById(pid);
                if (process.HasExited)
                {
                    break;
                }
            }
            catch
            {
                break;
            }
            Thread.Sleep(200);
        }
    }

    private static bool HasArg(string[] args, string name)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static string GetArg(string[] args, string name)
    {
        // Stops one short of the end because a flag needs a following value; for ["--wait-pid",
        // "123"] it returns "123", while a flag in the last position returns null.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }
        return null;
    }

    private static int ParseInt(string value, int fallback)
    {
        int parsed;
        // Null, empty or out-of-range text fails TryParse and yields the fallback.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
        {
            return fallback;
        }
        return parsed;
    }

    /// <summary>
    /// Holds the three values read from the manifest; Build is 0 and the strings are null when
    /// their keys are absent.
    /// </summary>
    private sealed class Manifest
    {
        public int Build;
        public string PackageUrl;
        public string Sha256;
    }
}
