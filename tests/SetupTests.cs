using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>
/// Runs the built Setup.exe under Mono as a user would, each test with a HOME and TMPDIR of its own.
/// </summary>
public class SetupTests : IDisposable
{
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private readonly string home = Directory.CreateTempSubdirectory("setup-tests-").FullName;

    private string Temp => Directory.CreateDirectory(Path.Combine(home, "tmp")).FullName;
    private string InstallRoot => Path.Combine(home, ".local/share/CAPA Governance Trial");
    private string MenuRoot => Path.Combine(home, ".config/Microsoft/Windows/Start Menu/Programs/CAPA Governance Trial");

    public void Dispose()
    {
        Directory.Delete(home, true);
    }

    private Process Start(string fileName, params string[] arguments)
    {
        var psi = new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true };
        foreach (var name in psi.Environment.Keys.Where(name => name.StartsWith("XDG_")).ToList())
            psi.Environment.Remove(name);
        psi.Environment["HOME"] = home;
        psi.Environment["TMPDIR"] = Temp;
        psi.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + psi.Environment["PATH"];
        return Process.Start(psi);
    }

    private (int ExitCode, string Output) Run(string fileName, params string[] arguments)
    {
        using (var process = Start(fileName, arguments))
        {
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }

    private (int ExitCode, string Output) Install()
    {
        return Run("mono", Path.Combine(Root, "src/bin/Debug/net48/Setup.exe"));
    }

    [Fact]
    public void InstallCopiesThePayloadMakesShortcutsAndRegistersTheUninstall()
    {
        var (exitCode, output) = Install();
        Assert.Equal(0, exitCode);
        var launch = Path.Combine(InstallRoot, "launch.vbs");
        Assert.True(File.Exists(Path.Combine(InstallRoot, "node.exe")));
        Assert.True(File.Exists(Path.Combine(InstallRoot, "runtime/server.mjs")));
        Assert.False(File.Exists(Path.Combine(InstallRoot, "payload.zip")));
        Assert.Contains("Arguments=//nologo \"" + launch + "\"", File.ReadAllText(Path.Combine(MenuRoot, "CAPA Governance Trial.lnk")));
        Assert.Contains("-File \"" + Path.Combine(InstallRoot, "uninstall.ps1") + "\"", File.ReadAllText(Path.Combine(MenuRoot, "Uninstall CAPA Governance Trial.lnk")));
        var values = File.ReadAllText(Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/capa governance trial/values.xml"));
        Assert.Contains(">0.2.0-trial<", values);
        Assert.Contains(">" + InstallRoot + "<", values);
        Assert.Contains("wscript (stand-in): //nologo " + launch, output);
        Assert.Empty(Directory.GetDirectories(Temp, "capa-governance-trial-install-*"));

        // A reinstall puts the payload's files back and keeps the files the payload lacks.
        File.WriteAllText(Path.Combine(InstallRoot, "extra.txt"), "kept");
        File.WriteAllText(launch, "edited");
        Assert.Equal(0, Install().ExitCode);
        Assert.True(File.Exists(Path.Combine(InstallRoot, "extra.txt")));
        Assert.Equal(File.ReadAllText(Path.Combine(Root, "src/payload/launch.vbs")), File.ReadAllText(launch));
    }

    [Fact]
    public void UpdateIsRefusedWhileTheInstalledRuntimeRuns()
    {
        Assert.Equal(0, Install().ExitCode);
        var launch = Path.Combine(InstallRoot, "launch.vbs");
        File.WriteAllText(launch, "edited");
        var processJson = Path.Combine(home, ".local/share/CAPA/Governance Trial/process.json");
        using (var runtime = Start("node", Path.Combine(InstallRoot, "runtime/server.mjs")))
        {
            for (var wait = 0; wait < 100 && !File.Exists(processJson); wait++)
                Thread.Sleep(100);
            Assert.Equal(1, Install().ExitCode);
            Assert.Contains("Close the running CAPA Governance Trial", File.ReadAllText(Path.Combine(Temp, "capa-governance-trial-install-error.txt")));
            Assert.Equal("edited", File.ReadAllText(launch));
            runtime.Kill();
            runtime.WaitForExit();
        }
        Assert.Equal(0, Install().ExitCode);

        // Only a live process named node blocks the update.
        File.WriteAllText(processJson, "{\"pid\":" + Environment.ProcessId + "}");
        Assert.Equal(0, Install().ExitCode);
    }

    [Fact]
    public void UninstallRemovesTheInstallAndStartMenuFolders()
    {
        Assert.Equal(0, Install().ExitCode);
        var uninstall = Run("pwsh", "-NoLogo", "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", Path.Combine(InstallRoot, "uninstall.ps1"));
        Assert.Equal(0, uninstall.ExitCode);
        Assert.False(Directory.Exists(InstallRoot));
        Assert.False(Directory.Exists(MenuRoot));
    }
}
