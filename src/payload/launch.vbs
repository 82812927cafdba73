' Starts the trial's runtime from this script's own folder with no window, and returns at once.
folder = CreateObject("Scripting.FileSystemObject").GetParentFolderName(WScript.ScriptFullName)
CreateObject("WScript.Shell").Run """" & folder & "\node.exe"" """ & folder & "\runtime\server.mjs""", 0, False
