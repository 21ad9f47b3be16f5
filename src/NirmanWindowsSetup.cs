/*
 * Runs a Windows Forms wizard that, once elevated, extracts a zip embedded as a manifest resource
 * into a fresh temp folder and checks every listed file against a SHA-256 checksum list. It then
 * replaces the installed application folder through a staging copy and a backup rename. After the
 * swap it merges shared data and font folders into machine-wide storage, widens permissions with
 * icacls, creates shortcuts, copies itself beside the install as the uninstaller and writes the
 * uninstall registry key. Main picks between this wizard, a console verify-only run and an
 * uninstall path. The wizard moves through pages 0 to 4 held in step, and InstallNow runs every
 * stage in a fixed order on the UI thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using System.Windows.Forms;

/// <summary>
/// Native GUI installer for NIRMAN v1.0.
/// It embeds an integrity-verified application payload, copies shared
/// application resources to machine storage, repairs SOR-package ACLs,
/// creates shortcuts, and registers standard Windows uninstall metadata.
/// </summary>
class NirmanWindowsSetup : Form {
    /// <summary>
    /// Used as the Start menu folder name and the uninstall DisplayName, and UninstallUI rebuilds
    /// the same folder path from it, so these places must agree.
    /// </summary>
    const string Product = "NIRMAN v1.0";
    Panel page;
    Label heading, info;
    ProgressBar bar;
    Button back, next, cancel, browse;
    TextBox destination;
    CheckBox launch;
    /// <summary>
    /// Current wizard page: 0 welcome, 1 location, 2 ready, 3 installing, 4 done. ShowStep sets it
    /// and NextClick branches on it.
    /// </summary>
    int step = 0;
    /// <summary>
    /// Extraction folder for the current run. VerifyPayload reads from it, so it must be set before
    /// that call. InstallNow nulls it once the folder is removed, so the error path won't delete it
    /// again.
    /// </summary>
    string temp;
    /// <summary>
    /// Default install root. Leaving page 1 replaces it with the full path from the text box, and
    /// app, the shortcut targets and the uninstall entry all derive from it.
    /// </summary>
    string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NIRMAN", "v1.0");
    /// <summary>
    /// Computed on every read, so it follows any later change to root.
    /// </summary>
    string app { get { return Path.Combine(root, "Application"); } }
    /// <summary>
    /// Machine-wide folder that stays fixed whatever install folder is chosen.
    /// </summary>
    string shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NIRMAN", "Shared");

    /// <summary>
    /// Builds every control at fixed pixel positions on a fixed-size dialog. Page-specific controls
    /// start hidden, and the final ShowStep(0) decides what the first page shows.
    /// </summary>
    NirmanWindowsSetup() {
        Text = "NIRMAN v1.0.8 Setup"; Width = 680; Height = 430;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; BackColor = Color.White; Font = new Font("Segoe UI", 9f);
        page = new Panel(); page.Left = 0; page.Top = 0; page.Width = 664; page.Height = 330; page.BackColor = Color.White; Controls.Add(page);
        heading = new Label(); heading.Left = 32; heading.Top = 28; heading.Width = 590; heading.Height = 42;
        heading.Font = new Font("Segoe UI", 20f, FontStyle.Bold); heading.ForeColor = Color.FromArgb(20, 65, 54);
        page.Controls.Add(heading);
        info = new Label(); info.Left = 36; info.Top = 92; info.Width = 590; info.Height = 150;
        info.Font = new Font("Segoe UI", 10f); page.Controls.Add(info);
        destination = new TextBox(); destination.Left = 38; destination.Top = 174; destination.Width = 470; destination.Text = root; destination.Visible = false; page.Controls.Add(destination);
        browse = new Button(); browse.Text = "Browse..."; browse.Left = 516; browse.Top = 172; browse.Width = 92;
        // Appends the two fixed subfolders to the chosen folder, so picking D:\Apps fills the box
        // with a path two levels below it.
        browse.Click += (s, e) => { using (FolderBrowserDialog d = new FolderBrowserDialog()) { d.Description = "Choose the NIRMAN installation folder"; d.SelectedPath = destination.Text; if (d.ShowDialog() == DialogResult.OK) destination.Text = Path.Combine(d.SelectedPath, "NIRMAN", "v1.0"); } };
        page.Controls.Add(browse); browse.Visible = false;
        bar = new ProgressBar(); bar.Left = 38; bar.Top = 226; bar.Width = 570; bar.Height = 22; bar.Visible = false; page.Controls.Add(bar);
        launch = new CheckBox(); launch.Text = "Launch NIRMAN after setup"; launch.Checked = true;
        launch.Left = 38; launch.Top = 190; launch.Width = 300; launch.Visible = false; page.Controls.Add(launch);
        Label line = new Label(); line.Left = 32; line.Top = 300; line.Width = 590; line.Height = 1; line.BorderStyle = BorderStyle.Fixed3D; page.Controls.Add(line);
        // No bounds check is needed, because ShowStep shows Back only on pages 1 and 2, so step -
        // 1 is never below 0.
        back = new Button(); back.Text = "< Back"; back.Left = 350; back.Top = 344; back.Width = 90; back.Height = 32; back.Click += (s, e) => ShowStep(step - 1); Controls.Add(back);
        next = new Button(); next.Text = "Next >"; next.Left = 446; next.Top = 344; next.Width = 90; next.Height = 32; next.Click += NextClick; Controls.Add(next);
        cancel = new Button(); cancel.Text = "Cancel"; cancel.Left = 542; cancel.Top = 344; cancel.Width = 90; cancel.Height = 32; cancel.Click += (s, e) => Close(); Controls.Add(cancel);
        // AcceptButton makes Enter run NextClick, so Enter on page 2 starts the install.
        AcceptButton = next; CancelButton = cancel; ShowStep(0);
    }

    /// <summary>
    /// Only changes visibility and text and starts no work. Each page's controls are shown by
    /// comparing n, so several flags can change in one call.
    /// </summary>
    void ShowStep(int n) {
        step = n; destination.Visible = n == 1; browse.Visible = n == 1; launch.Visible = n == 4; bar.Visible = n == 3;
        if (n == 0) { info.Height = 150; heading.Text = "Welcome to NIRMAN v1.0"; info.Text = "DorteVan\r\n\r\nThis wizard will install NIRMAN, the engineering estimation application, on this computer.\r\n\r\nClick Next to continue."; }
        if (n == 1) { info.Height = 70; heading.Text = "Choose Installation Location"; info.Text = "NIRMAN will be installed in the folder below. Application files are installed locally; SOR packages are delivered separately after licence verification."; }
        // The folder text is captured when the page is shown, so it reflects the last value typed
        // on page 1.
        if (n == 2) { info.Height = 150; heading.Text = "Ready to Install"; info.Text = "Setup is ready to install NIRMAN v1.0.\r\n\r\nInstallation folder:\r\n" + destination.Text + "\r\n\r\nClick Install to begin. Existing project files and separately stored SOR packages are not part of this installer."; }
        if (n == 3) { info.Height = 100; heading.Text = "Installing NIRMAN"; info.Text = "Please wait while NIRMAN is installed. Do not close this window."; }
        if (n == 4) { info.Height = 85; heading.Text = "Installation Complete"; info.Text = "NIRMAN v1.0.8 has been installed successfully.\r\n\r\nClick Finish to close this wizard."; }
        back.Visible = n > 0 && n < 3; back.Enabled = n != 3; next.Enabled = n != 3; next.Visible = n != 3;
        // The label follows the page: Install on 2, Finish on 4, otherwise Next. Cancel disappears
        // from page 3 onward.
        next.Text = n == 2 ? "Install" : (n == 4 ? "Finish" : "Next >"); next.Enabled = true; cancel.Visible = n < 3;
    }

    void NextClick(object sender, EventArgs e) {
        if (step == 0) { ShowStep(1); return; }
        if (step == 1) {
            if (string.IsNullOrWhiteSpace(destination.Text)) { MessageBox.Show("Choose an installation folder."); return; }
            // GetFullPath turns relative text into an absolute path before it becomes root and
            // feeds app and every later stage.
            try { root = Path.GetFullPath(destination.Text); } catch (Exception ex) { MessageBox.Show("Choose a valid installation folder: " + ex.Message); return; } ShowStep(2); return;
        }
        if (step == 2) { InstallNow(); return; }
        // A failed launch is ignored, and the wizard closes either way.
        if (step == 4) { if (launch.Checked) { try { System.Diagnostics.Process.Start(Path.Combine(app, "NIRMAN.exe")); } catch { } } Close(); }
    }

    /// <summary>
    /// Console-mode check of the embedded package without installing. It extracts into its own
    /// GUID-named folder and uses a form instance only to carry temp into VerifyPayload. It prints
    /// a PASS line and returns 0, or prints VERIFY_FAIL with the message and returns 2.
    /// </summary>
    static int VerifyOnly() {
        string temp = Path.Combine(Path.GetTempPath(), "NIRMAN_Verify_" + Guid.NewGuid().ToString("N"));
        try {
            Directory.CreateDirectory(temp);
            using (Stream pkg = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("NIRMANPackage.zip")) {
                if (pkg == null) throw new Exception("Embedded package missing.");
                using (ZipArchive z = new ZipArchive(pkg, ZipArchiveMode.Read)) foreach (ZipArchiveEntry e in z.Entries) {
                    // Each entry is resolved to a full path and must start with the temp root plus
                    // a separator. For example, an entry named ..\x.dll resolves outside and
                    // aborts the whole extraction.
                    string d = Path.GetFullPath(Path.Combine(temp, e.FullName));
                    if (!d.StartsWith(Path.GetFullPath(temp) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Unsafe package path.");
                    // An empty Name marks a directory entry. For a file, its parent folder is
                    // created first and a duplicate entry overwrites the earlier file.
                    if (string.IsNullOrEmpty(e.Name)) Directory.CreateDirectory(d); else { Directory.CreateDirectory(Path.GetDirectoryName(d)); e.ExtractToFile(d, true); }
                }
            }
            var setup = new NirmanWindowsSetup { temp = temp };
            setup.VerifyPayload();
            Console.WriteLine("NATIVE_INSTALLER_PAYLOAD_VERIFY=PASS");
            Console.WriteLine("POWERSHELL_DEPENDENCY=NONE");
            return 0;
        } catch (Exception ex) {
            Console.WriteLine("VERIFY_FAIL=" + ex.Message);
            return 2;
        } finally {
            // Runs on success and failure alike, and a failed delete is ignored so the exit code
            // stays as set.
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
        }
    }

    /// <summary>
    /// Any failure to read the token counts as not admin, which leads Main to relaunch elevated.
    /// </summary>
    static bool IsAdmin() {
        try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } catch { return false; }
    }
    /// <summary>
    /// Process id of a running application instance that the installer must wait for; 0 means none
    /// was given.
    /// </summary>
    static int waitForPid = 0;
    static int Main(string[] args) {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        // These modes are recognised only as the first argument and run before the elevation
        // check. The uninstall path does its own elevation.
        if (args.Length > 0 && args[0] == "--verify-only") return VerifyOnly();
        if (args.Length > 0 && args[0] == "--uninstall") { UninstallUI(); return 0; }
        // Reads only complete pairs, so a trailing --wait-pid is ignored. An unparsable value
        // leaves 0, and a later pair overrides an earlier one.
        for (int i = 0; i < args.Length - 1; i++) if (args[i] == "--wait-pid") int.TryParse(args[i+1], out waitForPid);
        if (!IsAdmin()) {
            try {
                // Relaunches itself with the runas verb, forwarding only the wait-pid pair, and
                // this copy returns 0 at once. A declined UAC prompt makes Process.Start throw,
                // which lands in the catch below and returns 1.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.Reflection.Assembly.GetExecutingAssembly().Location) { Arguments = waitForPid > 0 ? "--wait-pid " + waitForPid : "", Verb = "runas", UseShellExecute = true });
                return 0;
            } catch { MessageBox.Show("Administrator permission is required to install NIRMAN.", "NIRMAN Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning); return 1; }
        }
        Application.Run(new NirmanWindowsSetup());
        return 0;
    }

    /// <summary>
    /// Install work runs on the UI thread, so the label is repainted and messages are pumped here.
    /// Otherwise the new text and the marquee would not update until the stage finished.
    /// </summary>
    void SetInfo(string s) { info.Text = s; info.Refresh(); Application.DoEvents(); }

    /// <summary>
    /// Both phases share a deadline fixed at entry, 120 s from now. If waiting on the given pid
    /// takes 100 s, the name-based polling afterwards has about 20 s left.
    /// </summary>
    void WaitForRunningNirman() {
        DateTime end = DateTime.UtcNow.AddSeconds(120);
        if (waitForPid > 0) {
            // GetProcessById throws ArgumentException when no such process exists, so an
            // already-exited pid is skipped.
            try { using (var p = System.Diagnostics.Process.GetProcessById(waitForPid)) { SetInfo("Waiting for NIRMAN to close before updating its files...\r\n\r\nYou can save your work and close NIRMAN now."); if (!p.WaitForExit(120000)) throw new Exception("NIRMAN is still running. Save your work, close NIRMAN, then run the update again."); } } catch (ArgumentException) { }
        }
        string exe = Path.Combine(app, "NIRMAN.exe");
        while (DateTime.UtcNow < end) {
            bool running = false;
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("NIRMAN")) {
                // A process with the right name counts as running only when its main module path
                // matches the installed exe. If that path can't be read, it is also counted as
                // running, so setup waits instead of replacing files that may be open.
                using (p) try { if (string.Equals(Path.GetFullPath(p.MainModule.FileName), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase)) { running = true; break; } } catch { running = true; break; }
            }
            if (!running) return;
            // Polls every 500 ms until no match remains or the deadline passes.
            SetInfo("Waiting for NIRMAN to close before updating its files...\r\n\r\nSave your work and close NIRMAN. Setup will continue automatically."); Application.DoEvents(); System.Threading.Thread.Sleep(500);
        }
        throw new Exception("NIRMAN is still running. Save your work, close NIRMAN, then run the update again.");
    }

    /// <summary>
    /// Records the current stage before each step so the error dialog can name where it stopped.
    /// Any exception removes the temp folder and returns to page 2, where Install can be pressed
    /// again.
    /// </summary>
    void InstallNow() {
        next.Enabled = false; back.Enabled = false; cancel.Enabled = false; ShowStep(3);
        bar.Style = ProgressBarStyle.Marquee; bar.MarqueeAnimationSpeed = 25;
        string stage = "Waiting for NIRMAN to close";
        try {
            WaitForRunningNirman();
            stage = "Extracting the verified package";
            // A new GUID-named folder on every attempt means files left by an earlier failed run
            // are never reused.
            temp = Path.Combine(Path.GetTempPath(), "NIRMAN_Setup_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            using (Stream pkg = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("NIRMANPackage.zip")) {
                if (pkg == null) throw new Exception("The embedded NIRMAN installation package is missing.");
                using (ZipArchive z = new ZipArchive(pkg, ZipArchiveMode.Read)) foreach (ZipArchiveEntry e in z.Entries) {
                    string d = Path.GetFullPath(Path.Combine(temp, e.FullName));
                    if (!d.StartsWith(Path.GetFullPath(temp) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid installation package path.");
                    if (string.IsNullOrEmpty(e.Name)) Directory.CreateDirectory(d); else { Directory.CreateDirectory(Path.GetDirectoryName(d)); e.ExtractToFile(d, true); }
                }
            }
            stage = "Verifying the package files";
            // Verification happens before anything under root changes, so a bad package leaves the
            // installed copy untouched.
            VerifyPayload();
            stage = "Preparing the new application files";
            // The parent of app is root; creating it lets the staging and backup siblings be made
            // beside app.
            Directory.CreateDirectory(Path.GetDirectoryName(app));
            // The staging folder is a sibling of app, so the later Directory.Move stays on one
            // volume, as Directory.Move requires.
            string staging = app + "_new_" + Guid.NewGuid().ToString("N");
            CopyTree(Path.Combine(temp, "NIRMAN"), staging);
            string old = app + "_backup_" + Guid.NewGuid().ToString("N");
            stage = "Switching the application folder";
            // The swap renames the current folder to a backup, then renames staging into place. If
            // the second move fails while app is absent, the backup is moved back so the previous
            // install survives, and the error still propagates.
            if (Directory.Exists(app)) MoveDirectoryWithRetry(app, old);
            try { MoveDirectoryWithRetry(staging, app); }
            catch { if (Directory.Exists(old) && !Directory.Exists(app)) MoveDirectoryWithRetry(old, app); throw; }
            // A backup that can't be removed is left behind as an app_backup_ folder without
            // failing the install.
            try { if (Directory.Exists(old)) DeleteDirectoryWithRetry(old); } catch { }
            stage = "Updating shared application resources";
            Directory.CreateDirectory(shared);
            // Copies from the _internal subfolders of the newly placed app folder. MergeTree
            // overwrites files with the same name and keeps extra files already in shared.
            foreach (string part in new string[] { "data", "fonts" }) {
                string from = Path.Combine(app, "_internal", part), to = Path.Combine(shared, part);
                if (Directory.Exists(from)) MergeTree(from, to);
            }
            stage = "Applying permissions and creating shortcuts";
            // (OI)(CI)(RX) gives Users read and execute that is inherited by files and subfolders.
            // /T applies it to the existing tree and /C continues past per-file errors, while a
            // nonzero exit still throws in RunHidden.
            RunHidden(Path.Combine(Environment.SystemDirectory, "icacls.exe"), Quote(shared) + " /inheritance:e /grant Users:(OI)(CI)(RX) /T /C");
            RepairUserSorAcl();
            CreateShortcuts();
            Directory.CreateDirectory(root);
            stage = "Registering the installer";
            string self = Path.Combine(root, "NIRMAN_Uninstaller.exe");
            // Copies the running executable into root. The uninstall entry registered next
            // launches this copy with --uninstall.
            CopyFileWithRetry(System.Reflection.Assembly.GetExecutingAssembly().Location, self);
            RegisterUninstall(self);
            // temp is cleared after deletion so the catch block won't try to delete it again.
            if (Directory.Exists(temp)) Directory.Delete(temp, true); temp = null;
            // Switches the bar from marquee to a full solid bar before showing the finish page.
            bar.Style = ProgressBarStyle.Blocks; bar.Value = 100; ShowStep(4);
        } catch (Exception ex) {
            try { if (temp != null && Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
            MessageBox.Show("NIRMAN setup stopped safely.\r\n\r\nStep: " + stage + "\r\n\r\n" + ex.Message, "NIRMAN Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Returns to the Ready page with the buttons re-enabled, so the user can retry or
            // cancel.
            ShowStep(2); next.Enabled = true; back.Enabled = true; cancel.Enabled = true;
        }
    }

    /// <summary>
    /// Wraps a path in double quotes so spaces survive command-line splitting.
    /// </summary>
    static string Quote(string s) { return "\"" + s + "\""; }
    /// <summary>
    /// Waits with no timeout, and any nonzero exit throws the permissions message. It is used only
    /// for icacls here.
    /// </summary>
    static void RunHidden(string exe, string args) {
        var p = new System.Diagnostics.ProcessStartInfo(exe, args); p.CreateNoWindow = true; p.UseShellExecute = false; p.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
        using (var pr = System.Diagnostics.Process.Start(p)) { pr.WaitForExit(); if (pr.ExitCode != 0) throw new Exception("Windows could not set the required permissions on NIRMAN shared resources."); }
    }

    /// <summary>
    /// Makes up to 12 attempts with 750 ms between them, about 8.25 s of waiting in total, then
    /// throws an IOException wrapping the last error. Only IO and access errors are retried; any
    /// other exception escapes at once.
    /// </summary>
    static void RetryIo(Action action, string operation, string path) {
        Exception last = null; for (int attempt = 1; attempt <= 12; attempt++) {
            try { action(); return; } catch (IOException ex) { last = ex; } catch (UnauthorizedAccessException ex) { last = ex; }
            if (attempt < 12) System.Threading.Thread.Sleep(750);
        }
        throw new IOException(operation + " failed after retries for: " + path + ". Close any program using this file and retry. Windows error: " + (last == null ? "unknown" : last.Message), last);
    }
    /// <summary>
    /// The destination path is what appears in the error message.
    /// </summary>
    static void CopyFileWithRetry(string from, string to) { RetryIo(delegate { File.Copy(from, to, true); }, "Copying file", to); }
    static void MoveDirectoryWithRetry(string from, string to) { RetryIo(delegate { Directory.Move(from, to); }, "Switching folder", from); }
    static void DeleteDirectoryWithRetry(string path) { RetryIo(delegate { Directory.Delete(path, true); }, "Removing old application folder", path); }

    /// <summary>
    /// Each non-blank line of the manifest holds a 64-character hex SHA-256 digest, two spaces and
    /// a path relative to temp, in the layout sha256sum writes.
    /// </summary>
    void VerifyPayload() {
        string manifest = Path.Combine(temp, "SHA256SUMS.txt");
        if (!File.Exists(manifest)) throw new Exception("The package checksum list is missing.");
        int verified = 0;
        foreach (string line in File.ReadAllLines(manifest)) { if (string.IsNullOrWhiteSpace(line)) continue;
            // Only the first double space is searched for, and it must sit right after the digest.
            // A path containing two spaces still parses, because its spaces come after position
            // 64.
            int p = line.IndexOf("  ", StringComparison.Ordinal); if (p != 64) throw new Exception("The package checksum list is invalid.");
            string rel = line.Substring(p + 2).Replace('/', Path.DirectorySeparatorChar);
            string[] parts = rel.Replace('\\', '/').Split('/');
            // Rejects rooted paths, any drive colon, and empty, "." or ".." segments. For example,
            // a/../b or a//b fails before any file outside temp is opened.
            if (Path.IsPathRooted(rel) || rel.IndexOf(':') >= 0 || Array.Exists(parts, delegate(string x) { return x == ".." || x == "." || x.Length == 0; })) throw new Exception("Unsafe path in package checksum list.");
            string file = Path.Combine(temp, rel);
            if (!File.Exists(file)) throw new Exception("An installation file is missing: " + rel);
            // BitConverter gives uppercase hex pairs joined by hyphens, which are stripped and
            // lowercased. The expected digest is lowercased too, so either case in the list
            // matches.
            string actual; using (System.Security.Cryptography.SHA256 h = System.Security.Cryptography.SHA256.Create()) using (FileStream f = File.OpenRead(file)) actual = BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
            if (actual != line.Substring(0, 64).ToLowerInvariant()) throw new Exception("An installation file failed its SHA-256 check: " + rel);
            verified++;
        }
        // At least 10 lines must verify, so an empty or truncated list fails even if every line it
        // holds matched.
        if (verified < 10) throw new Exception("The installation package is incomplete.");
        string app = Path.Combine(temp, "NIRMAN");
        // This local app points at the extracted folder, not the install property. The executable
        // and integrity file must both be present.
        if (!File.Exists(Path.Combine(app, "NIRMAN.exe")) || !File.Exists(Path.Combine(app, "NIRMAN_INTEGRITY.json"))) throw new Exception("The NIRMAN application payload is incomplete.");
    }

    /// <summary>
    /// Recursively creates the target and copies every file, overwriting files of the same name.
    /// </summary>
    static void CopyTree(string from, string to) {
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from)) { CopyFileWithRetry(f, Path.Combine(to, Path.GetFileName(f))); }
        foreach (string dir in Directory.GetDirectories(from)) CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
    }
    /// <summary>
    /// Copies into a folder that may already hold files, overwriting same-named ones and leaving
    /// others in place.
    /// </summary>
    static void MergeTree(string from, string to) {
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from)) CopyFileWithRetry(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (string dir in Directory.GetDirectories(from)) MergeTree(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    /// <summary>
    /// Uses the roaming AppData of the account the elevated process runs as. It only re-enables
    /// inherited permissions across that folder tree, and only when the folder exists.
    /// </summary>
    void RepairUserSorAcl() {
        string user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorteVan", "NIRMAN", "sor_packages_v1_0");
        if (Directory.Exists(user)) RunHidden(Path.Combine(Environment.SystemDirectory, "icacls.exe"), Quote(user) + " /inheritance:e /T /C");
    }

    /// <summary>
    /// Both shortcuts point at the exe in app. They go in an all-users Start menu folder named by
    /// Product and on the common desktop, which is why elevation is needed.
    /// </summary>
    void CreateShortcuts() {
        string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), Product);
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        Directory.CreateDirectory(programs);
        CreateShortcut(Path.Combine(programs, "NIRMAN.lnk"), Path.Combine(app, "NIRMAN.exe"));
        CreateShortcut(Path.Combine(desktop, "NIRMAN v1.0.lnk"), Path.Combine(app, "NIRMAN.exe"));
    }
    static void CreateShortcut(string path, string target) {
        // Late-binds the WScript.Shell COM object through dynamic, so there is no compile-time
        // reference to it.
        dynamic sh = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell"); dynamic sc = sh.CreateShortcut(path);
        // The working directory is the exe's own folder. Save writes the .lnk and overwrites any
        // existing one at that path.
        sc.TargetPath = target; sc.WorkingDirectory = Path.GetDirectoryName(target); sc.Description = "NIRMAN v1.0 Engineering Estimation Software - DorteVan"; sc.Save();
    }

    /// <summary>
    /// Writes under the machine-wide Uninstall key that Windows reads for its installed-programs
    /// list. CreateSubKey also opens an existing key, so a reinstall overwrites the values.
    /// NoModify and NoRepair set to 1 hide those options.
    /// </summary>
    void RegisterUninstall(string self) {
        using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\NIRMAN_v1_0")) {
            k.SetValue("DisplayName", Product); k.SetValue("DisplayVersion", "1.0"); k.SetValue("Publisher", "DorteVan"); k.SetValue("InstallLocation", root);
            k.SetValue("DisplayIcon", Path.Combine(app, "NIRMAN.exe")); k.SetValue("UninstallString", Quote(self) + " --uninstall"); k.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord); k.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
        }
    }

    static void UninstallUI() {
        // When not elevated, it relaunches with runas and --uninstall and returns. A declined
        // prompt ends silently.
        if (!IsAdmin()) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.Reflection.Assembly.GetExecutingAssembly().Location, "--uninstall") { Verb = "runas", UseShellExecute = true }); } catch { } return; }
        if (MessageBox.Show("Remove NIRMAN v1.0 and its shared application resources?\r\n\r\nSaved projects in C:\\NIRMAN Projects and user data will be preserved.", "Uninstall NIRMAN", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // Paths are rebuilt from the same fixed defaults the form fields start with, except root,
        // which is the InstallLocation that RegisterUninstall wrote when the key holds one.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NIRMAN", "v1.0");
        using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\NIRMAN_v1_0")) if (k != null && k.GetValue("InstallLocation") is string location && location.Length > 0) root = location;
        string shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NIRMAN", "Shared");
        string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), Product);
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        // The trailing separator keeps a sibling such as Application_backup from matching the
        // prefix.
        try { string active = Path.Combine(Path.Combine(root, "Application"), Path.DirectorySeparatorChar.ToString());
            // Ends only application processes running from the installed folder, waiting up to 5 s
            // for each. Errors reading or ending a process are ignored.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("NIRMAN")) using (p) { try { string fp = p.MainModule.FileName; if (!string.IsNullOrEmpty(fp) && fp.StartsWith(active, StringComparison.OrdinalIgnoreCase)) { p.Kill(); p.WaitForExit(5000); } } catch { } }
            // Each removal is wrapped on its own, so a locked item doesn't stop the others.
            try { File.Delete(Path.Combine(programs, "NIRMAN.lnk")); } catch { } try { File.Delete(Path.Combine(desktop, "NIRMAN v1.0.lnk")); } catch { }
            try { if (Directory.Exists(programs)) Directory.Delete(programs, true); } catch { } try { if (Directory.Exists(root)) Directory.Delete(root, true); } catch { } try { if (Directory.Exists(shared)) Directory.Delete(shared, true); } catch { }
            // Removes the parent data folder only when nothing else remains in it.
            try { string common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NIRMAN"); if (Directory.Exists(common) && Directory.GetFileSystemEntries(common).Length == 0) Directory.Delete(common); } catch { }
            try { Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\NIRMAN_v1_0", false); } catch { }
            // The ping count gives roughly a two-second delay before del runs, because a running
            // executable can't be deleted. rmdir without /s removes root only if it is empty by
            // then.
            string cleanup = "/c ping 127.0.0.1 -n 3 > nul & del /f /q " + Quote(System.Reflection.Assembly.GetExecutingAssembly().Location) + " & rmdir " + Quote(root);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", cleanup) { CreateNoWindow = true, UseShellExecute = false, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden });
            MessageBox.Show("NIRMAN application removed. Your project data has been preserved.", "Uninstall NIRMAN", MessageBoxButtons.OK, MessageBoxIcon.Information);
        } catch (Exception ex) { MessageBox.Show("Uninstall could not finish: " + ex.Message, "NIRMAN", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
