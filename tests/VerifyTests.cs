/*
 * Checks the installer's package check in two ways: by running the built setup with --verify-only
 * and reading its printed result lines and exit code, and by writing a small package with a
 * SHA-256 list into a temporary folder, spoiling it in one way per case, and calling the private
 * VerifyPayload through reflection to compare the message it throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

public class VerifyTests {
    [Fact]
    public void VerifyOnlyPassesTheEmbeddedPackage() {
        // UseShellExecute must be false for the output to be redirected and searched.
        var start = new ProcessStartInfo(Setup.Exe, "--verify-only") { UseShellExecute = false, RedirectStandardOutput = true };
        using (var p = Process.Start(start)) {
            // Output is read to the end before WaitForExit, so a full output pipe cannot block the
            // child while the test waits.
            string output = p.StandardOutput.ReadToEnd(); p.WaitForExit();
            Assert.Contains("NATIVE_INSTALLER_PAYLOAD_VERIFY=PASS", output); Assert.Contains("POWERSHELL_DEPENDENCY=NONE", output); Assert.Equal(0, p.ExitCode);
        }
    }

    /// <summary>
    /// Writes a sound package of 11 listed files into a new folder, lets change spoil it, then runs
    /// VerifyPayload on it and returns the message it threw, or null when it passed.
    /// </summary>
    static string Verify(Action<string, string> change) {
        string temp = Path.Combine(Path.GetTempPath(), "NIRMAN_Test_" + Guid.NewGuid().ToString("N")), manifest = Path.Combine(temp, "SHA256SUMS.txt");
        var files = new[] { "NIRMAN/NIRMAN.exe", "NIRMAN/NIRMAN_INTEGRITY.json" }.Concat(Enumerable.Range(1, 9).Select(i => "NIRMAN/_internal/data/f" + i + ".txt")).ToArray();
        try {
            foreach (string f in files) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(temp, f))); File.WriteAllText(Path.Combine(temp, f), f); }
            // Each line is the hash in uppercase hex without dashes, two spaces, then the path
            // with forward slashes, e.g. 64 hex digits followed by "  NIRMAN/NIRMAN.exe".
            using (var h = SHA256.Create()) File.WriteAllLines(manifest, files.Select(f => BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(Path.Combine(temp, f)))).Replace("-", "") + "  " + f));
            change(temp, manifest);
            // Setting temp points the form at this folder instead of its own package.
            var form = Setup.Create(); Setup.Set(form, "temp", temp);
            return Setup.Call(form, "VerifyPayload");
        } finally { Directory.Delete(temp, true); }
    }

    [Fact]
    public void ChecksumListMustBeWellFormed() {
        Assert.Null(Verify((d, m) => { }));
        Assert.Equal("The package checksum list is missing.", Verify((d, m) => File.Delete(m)));
        // A four-digit hash with one space does not fit the line format.
        Assert.Equal("The package checksum list is invalid.", Verify((d, m) => File.AppendAllText(m, "0123 NIRMAN/NIRMAN.exe\n")));
        Assert.Equal("Unsafe path in package checksum list.", Verify((d, m) => File.AppendAllText(m, new string('0', 64) + "  a/../b\n")));
    }

    [Fact]
    public void ListedFilesMustBePresentAndMatch() {
        // The message shows the path joined with the platform's separator, not as listed.
        Assert.Equal("An installation file is missing: " + Path.Combine("NIRMAN", "_internal", "data", "f3.txt"), Verify((d, m) => File.Delete(Path.Combine(d, "NIRMAN/_internal/data/f3.txt"))));
        Assert.Equal("An installation file failed its SHA-256 check: " + Path.Combine("NIRMAN", "NIRMAN.exe"), Verify((d, m) => File.AppendAllText(Path.Combine(d, "NIRMAN/NIRMAN.exe"), "changed")));
    }

    [Fact]
    public void PackageMustBeComplete() {
        // Dropping the first two lines leaves nine entries, without the executable and the JSON
        // file.
        Assert.Equal("The installation package is incomplete.", Verify((d, m) => File.WriteAllLines(m, File.ReadAllLines(m).Skip(2))));
        // Ten entries remain, with the JSON file but without NIRMAN.exe, which gives the
        // application message instead.
        Assert.Equal("The NIRMAN application payload is incomplete.", Verify((d, m) => { File.Delete(Path.Combine(d, "NIRMAN/NIRMAN.exe")); File.WriteAllLines(m, File.ReadAllLines(m).Skip(1)); }));
    }
}
