/*
 * Installs a per-user trial from a zip embedded in the executable. The zip is unpacked into a
 * fresh temp folder, which must then contain node.exe and runtime/server.mjs. The files are copied
 * into a folder under local application data, unless process.json names a node process that is
 * still running. After copying, the code adds Start Menu shortcuts and a current-user uninstall
 * entry, then starts launch.vbs hidden through wscript. Any exception gives exit code 1 and an
 * error dump in the temp path, and the temp folder's deletion is attempted either way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Microsoft.Win32;

internal static class Setup
{
    private const string DisplayVersion = "0.2.0-trial";
    private static readonly string InstallRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CAPA Governance Trial");
    private static readonly string MenuRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Microsoft",
        "Windows",
        "Start Menu",
        "Programs",
        "CAPA Governance Trial");

    /// <summary>
    /// Single-threaded apartment for the WScript.Shell COM object that CreateShortcuts creates
    /// late-bound.
    /// </summary>
    [STAThread]
    private static int Main()
    {
        // The "N" GUID format, 32 hex digits without hyphens, gives each run its own extraction
        // folder, so leftovers from an earlier run cannot clash with the extracted entries.
        var tempRoot = Path.Combine(Path.GetTempPath(), "capa-governance-trial-install-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(tempRoot);
            using (var payloadStream = typeof(Setup).Assembly.GetManifestResourceStream("payload.zip"))
            {
                if (payloadStream == null)
                    throw new InvalidOperationException("Trial payload is missing.");
                var zipPath = Path.Combine(tempRoot, "payload.zip");
                using (var output = File.Create(zipPath))
                {
                    payloadStream.CopyTo(output);
                }
                // The zip is written inside tempRoot itself, so it sits beside its extracted
                // entries; the copy below excludes it by name.
                ZipFile.ExtractToDirectory(zipPath, tempRoot);
            }

            var nodePath = Path.Combine(tempRoot, "node.exe");
            var runtimePath = Path.Combine(tempRoot, "runtime", "server.mjs");
            // Only the existence of these two files is tested, not their contents.
            if (!File.Exists(nodePath) || !File.Exists(runtimePath))
                throw new InvalidOperationException("Trial payload failed integrity checks.");

            // Runs before anything is written to InstallRoot, so a refusal leaves an existing
            // install as it was and ends in the catch with exit code 1.
            RefuseMixedRuntimeUpdate();
            Directory.CreateDirectory(InstallRoot);
            // Existing files are overwritten, but files missing from the new payload are left in
            // place.
            CopyDirectory(tempRoot, InstallRoot, new[] { "payload.zip" });
            CreateShortcuts();
            RegisterUninstall();

            var psi = new ProcessStartInfo();
            psi.FileName = Path.Combine(Environment.SystemDirectory, "wscript.exe");
            psi.Arguments = "//nologo \"" + Path.Combine(InstallRoot, "launch.vbs") + "\"";
            psi.WorkingDirectory = InstallRoot;
            psi.UseShellExecute = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            // The launched script is not awaited; exit code 0 means the launch was started.
            Process.Start(psi);
            return 0;
        }
        catch (Exception error)
        {
            // The nested try keeps a failure to write the log from replacing exit code 1.
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "capa-governance-trial-install-error.txt"), error.ToString()); }
            catch { }
            return 1;
        }
        finally
        {
            try { if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true); } catch { }
        }
    }

    private static void RefuseMixedRuntimeUpdate()
    {
        // This folder, "CAPA\Governance Trial", differs from InstallRoot's "CAPA Governance
        // Trial".
        var processPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CAPA",
            "Governance Trial",
            "process.json");
        if (!File.Exists(processPath)) return;
        var processJson = File.ReadAllText(processPath);
        // Regex scan rather than JSON parsing, and the first match wins: {"pid": 4321} gives group
        // 1 = "4321".
        var match = Regex.Match(processJson, "\"pid\"\\s*:\\s*(\\d+)");
        if (!match.Success) return;
        int processId;
        // Digits too large for int, such as "99999999999", fail TryParse, and the check is
        // skipped.
        if (!int.TryParse(match.Groups[1].Value, out processId)) return;
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, which counts as
            // nothing running. A live id whose process is not named node also passes.
            var process = Process.GetProcessById(processId);
            if (process.ProcessName.Equals("node", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Close the running CAPA Governance Trial before installing an update. The installer will not mix a new UI with an active runtime.");
        }
        catch (ArgumentException) { return; }
    }

    /// <summary>
    /// Recurses depth-first. The exclusion compares bare file names case-sensitively at every depth
    /// and never applies to directory names.
    /// </summary>
    private static void CopyDirectory(string source, string destination, string[] excludedNames)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source))
        {
            if (Array.IndexOf(excludedNames, Path.GetFileName(file)) >= 0) continue;
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
        }
        foreach (var directory in Directory.GetDirectories(source))
        {
            CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)), excludedNames);
        }
    }

    private static void CreateShortcuts()
    {
        Directory.CreateDirectory(MenuRoot);
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        dynamic shell = Activator.CreateInstance(shellType);
        var wscript = Path.Combine(Environment.SystemDirectory, "wscript.exe");
        var powershell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe");
        CreateShortcut(
            shell,
            Path.Combine(MenuRoot, "CAPA Governance Trial.lnk"),
            wscript,
            "//nologo \"" + Path.Combine(InstallRoot, "launch.vbs") + "\"",
            "Run the CAPA Governance Trial");
        // The arguments match the UninstallString written by RegisterUninstall.
        CreateShortcut(
            shell,
            Path.Combine(MenuRoot, "Uninstall CAPA Governance Trial.lnk"),
            powershell,
            "-WindowStyle Hidden -NoLogo -NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(InstallRoot, "uninstall.ps1") + "\"",
            "Uninstall CAPA Governance Trial");
    }

    /// <summary>
    /// Both shortcuts get InstallRoot as their working directory.
    /// </summary>
    private static void CreateShortcut(dynamic shell, string shortcutPath, string targetPath, string arguments, string description)
    {
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.Arguments = arguments;
        shortcut.WorkingDirectory = InstallRoot;
        shortcut.Description = description;
        shortcut.Save();
    }

    private static void RegisterUninstall()
    {
        // CreateSubKey opens the key if it already exists, so a reinstall overwrites these values
        // in place; HKCU needs no elevation.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\CAPA Governance Trial"))
        {
            key.SetValue("DisplayName", "CAPA Governance Trial");
            key.SetValue("DisplayVersion", DisplayVersion);
            key.SetValue("Publisher", "CAPA");
            key.SetValue("InstallLocation", InstallRoot);
            key.SetValue("UninstallString", "\"" + Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe") +
                "\" -WindowStyle Hidden -NoLogo -NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(InstallRoot, "uninstall.ps1") + "\"");
        }
    }
}
