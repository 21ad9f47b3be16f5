/*
 * Stand-in for Windows' WScript.Shell object, compiled into the setup only when it is not built on
 * Windows. Under Mono, Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell") makes this
 * class through its ProgId. Save writes the shortcut's TargetPath, WorkingDirectory and
 * Description, one a line, to the file at the shortcut's path.
 */
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WshShell {
    public WshShortcut CreateShortcut(string path) { return new WshShortcut { path = path }; }
}

public class WshShortcut {
    internal string path;
    public string TargetPath, WorkingDirectory, Description;
    public void Save() { File.WriteAllLines(path, new string[] { TargetPath, WorkingDirectory, Description }); }
}
