using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Installs for real, into a temporary current folder, the machine-wide Shared folder and the
/// registry, so these tests stay in one class and never run at once.
/// </summary>
public class InstallTests : IDisposable {
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NIRMAN_v1_0";
    readonly string cwd = Environment.CurrentDirectory, folder = Path.Combine(Path.GetTempPath(), "NIRMAN_Test_" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The default install folder, NIRMAN/v1.0, under the temporary current folder.
    /// </summary>
    readonly string root;

    public InstallTests() { Directory.CreateDirectory(folder); Environment.CurrentDirectory = folder; root = Path.Combine(folder, "NIRMAN", "v1.0"); }
    public void Dispose() { Environment.CurrentDirectory = cwd; Directory.Delete(folder, true); }

    /// <summary>
    /// Presses Next, Next and Install as the wizard joins them, with the default folder, or chosen in
    /// the folder box when it is given, and Launch unticked, and returns the form.
    /// </summary>
    static Form Install(string chosen = null) {
        var form = Setup.Create(); ((CheckBox)Setup.Get(form, "launch")).Checked = false;
        if (chosen != null) ((TextBox)Setup.Get(form, "destination")).Text = chosen;
        for (int i = 0; i < 3; i++) Setup.Call(form, "NextClick", null, EventArgs.Empty);
        Assert.Equal(4, Setup.Get(form, "step"));
        return form;
    }

    [Fact]
    public void InstallPlacesEveryPartAndRegistersTheUninstaller() {
        var form = Install();
        string exe = Path.Combine(root, "Application", "NIRMAN.exe"), shared = (string)Setup.Get(form, "shared");
        Assert.Equal(root, Setup.Get(form, "root"));
        Assert.True(File.Exists(exe)); Assert.True(File.Exists(Path.Combine(root, "Application", "_internal", "fonts", "bold.txt")));
        Assert.True(File.Exists(Path.Combine(shared, "data", "rates.csv"))); Assert.True(File.Exists(Path.Combine(shared, "fonts", "bold.txt")));
        Assert.Equal(exe, File.ReadAllLines(Path.Combine(folder, "NIRMAN v1.0", "NIRMAN.lnk"))[0]); Assert.Equal(exe, File.ReadAllLines(Path.Combine(folder, "NIRMAN v1.0.lnk"))[0]);
        Assert.Equal(File.ReadAllBytes(Setup.Exe), File.ReadAllBytes(Path.Combine(root, "NIRMAN_Uninstaller.exe")));
        using (var k = Registry.LocalMachine.OpenSubKey(Key)) {
            Assert.Equal(root, k.GetValue("InstallLocation")); Assert.Equal("\"" + Path.Combine(root, "NIRMAN_Uninstaller.exe") + "\" --uninstall", k.GetValue("UninstallString"));
        }
    }

    [Fact]
    public void SecondInstallReplacesTheApplicationFolderAndLeavesNoStaging() {
        Install();
        File.WriteAllText(Path.Combine(root, "Application", "old.txt"), "old");
        Install();
        Assert.Equal(new[] { Path.Combine(root, "Application") }, Directory.GetDirectories(root));
        Assert.False(File.Exists(Path.Combine(root, "Application", "old.txt")));
    }

    [Fact]
    public void WaitPidWaitsForTheProcessThenInstalls() {
        using (var child = Process.Start("sleep", "3")) {
            Setup.Set(null, "waitForPid", child.Id);
            try { Install(); Assert.True(child.HasExited); } finally { Setup.Set(null, "waitForPid", 0); }
        }
    }

    [Fact]
    public void FinishLaunchesTheInstalledNirman() {
        var form = Install(); ((CheckBox)Setup.Get(form, "launch")).Checked = true;
        Setup.Call(form, "NextClick", null, EventArgs.Empty);
        using (var kill = Process.Start("pkill", "-f " + Path.Combine(root, "Application", "NIRMAN.exe"))) { kill.WaitForExit(); Assert.Equal(0, kill.ExitCode); }
    }

    /// <summary>
    /// Runs the installed uninstaller as the uninstall key does, in its own process so that cmd.exe
    /// deletes that copy, and answers each of its boxes with Enter, which is Yes, then OK.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("Chosen")]
    public void UninstallerRemovesTheInstallAndItsOwnCopy(string chosen) {
        var form = Install(chosen);
        string root = (string)Setup.Get(form, "root"), self = Path.Combine(root, "NIRMAN_Uninstaller.exe"), shared = (string)Setup.Get(form, "shared");
        using (var p = Process.Start(new ProcessStartInfo(self, "--uninstall") { UseShellExecute = false, WorkingDirectory = folder })) {
            for (int i = 0; i < 120 && !p.HasExited; i++) {
                using (var search = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name \"^Uninstall NIRMAN$\"") { UseShellExecute = false, RedirectStandardOutput = true })) { if (search.StandardOutput.ReadToEnd().Trim().Length > 0) Process.Start("xdotool", "key Return").WaitForExit(); search.WaitForExit(); }
                System.Threading.Thread.Sleep(500);
            }
            Assert.True(p.HasExited);
        }
        Assert.False(Directory.Exists(root)); Assert.False(Directory.Exists(shared)); Assert.False(File.Exists(Path.Combine(folder, "NIRMAN v1.0.lnk")));
        using (var k = Registry.LocalMachine.OpenSubKey(Key)) Assert.Null(k);
        for (int i = 0; i < 20 && File.Exists(self); i++) System.Threading.Thread.Sleep(500);
        Assert.False(File.Exists(self));
    }
}
