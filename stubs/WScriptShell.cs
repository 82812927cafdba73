// A stand-in for Windows' WScript.Shell COM object, which Mono cannot activate. Inside Setup the name Type
// means this class before System.Type, so Setup's GetTypeFromProgID call lands here and gets the stand-in.
using System.IO;

internal static class Type
{
    public static System.Type GetTypeFromProgID(string progID)
    {
        return progID == "WScript.Shell" ? typeof(WScriptShell) : System.Type.GetTypeFromProgID(progID);
    }
}

internal class WScriptShell
{
    public WshShortcut CreateShortcut(string path)
    {
        return new WshShortcut(path);
    }
}

internal class WshShortcut
{
    private readonly string path;

    public WshShortcut(string path)
    {
        this.path = path;
    }

    public string TargetPath { get; set; }
    public string Arguments { get; set; }
    public string WorkingDirectory { get; set; }
    public string Description { get; set; }

    /// <summary>
    /// Writes the shortcut as text lines, one a member, in place of a .lnk file.
    /// </summary>
    public void Save()
    {
        File.WriteAllLines(path, new[]
        {
            "TargetPath=" + TargetPath,
            "Arguments=" + Arguments,
            "WorkingDirectory=" + WorkingDirectory,
            "Description=" + Description,
        });
    }
}
