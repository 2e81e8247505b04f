/*
 * Runs Setup.exe silently in a fresh SetupRun for each test and checks what it leaves on disk, in
 * Mono's registry files and in the log. Where a test needs earlier state it chains installs,
 * updates, reinstalls and uninstalls within one run, and the later runs without /DIR rely on Setup
 * finding the folder the first run recorded. AssertLink parses each shortcut by the offsets of the
 * Shell Link format, checking what Shortcuts wrote. Other tests start a process named FastFolder,
 * or plant a legacy uninstall key that points to a shell script, to see how Setup deals with them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace FastFolder.Setup.Tests;

public class SilentTests
{
    /// <summary>
    /// Under Mono the Start Menu and desktop resolve into the run's working folder, so the menu
    /// group is Dir/FastFolder and the desktop shortcut sits in Dir itself.
    /// </summary>
    private static string Menu(SetupRun run, string name) => Path.Combine(run.Dir, "FastFolder", name);
    private static string Desktop(SetupRun run) => Path.Combine(run.Dir, "FastFolder.lnk");

    [Fact]
    public void Install_writes_files_shortcuts_entry_and_log()
    {
        using var run = new SetupRun();
        // /VERYSILENT is accepted as a silent run, just as /S is.
        Assert.Equal(0, run.Setup("/VERYSILENT", "/DIR=" + run.App));

        // Sorted ordinally, so the check doesn't depend on the order GetFiles returns.
        Assert.Equal(new[] { "FastFolder.exe", "README.txt", "Uninstall.exe" },
                     Directory.GetFiles(run.App).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        Assert.True(File.Exists(Menu(run, "FastFolder.lnk")));
        Assert.True(File.Exists(Menu(run, "Uninstall FastFolder.lnk")));
        Assert.True(File.Exists(Desktop(run)));

        var entry = run.Entry()!;
        var un = Path.Combine(run.App, "Uninstall.exe");
        Assert.Equal("FastFolder Disk Space Analyzer", entry["DisplayName"]);
        Assert.Equal("1.0.0", entry["DisplayVersion"]);
        Assert.Equal("Eltavik Media and Technologies Private Limited", entry["Publisher"]);
        // The recorded location ends with a backslash, even though run.App has none.
        Assert.Equal(run.App + "\\", entry["InstallLocation"]);
        Assert.Equal($"\"{un}\" /uninstall", entry["UninstallString"]);
        Assert.Equal($"\"{un}\" /uninstall /S", entry["QuietUninstallString"]);
        // Only checked to be positive, since the exact size depends on the files.
        Assert.True(int.Parse(entry["EstimatedSize"]) > 0);
        Assert.Contains("Install complete", run.Log);
    }

    [Fact]
    public void Shortcuts_hold_target_working_folder_description_and_icon()
    {
        using var run = new SetupRun();
        Assert.Equal(0, run.Setup("/S", "/DIR=" + run.App));
        var exe = Path.Combine(run.App, "FastFolder.exe");

        AssertLink(Menu(run, "FastFolder.lnk"), exe, run.App, "FastFolder Disk Space Analyzer", exe);
        AssertLink(Menu(run, "Uninstall FastFolder.lnk"), Path.Combine(run.App, "Uninstall.exe"), run.App,
                   "Uninstall FastFolder Disk Space Analyzer", exe);
    }

    /// <summary>Reads the .lnk as [MS-SHLLINK] lays it out.</summary>
    private static void AssertLink(string lnk, string target, string workingDir, string description, string icon)
    {
        // Offsets follow the header that Shortcuts writes: the size 0x4C at 0, the 16-byte class
        // id at 4 and the flags at 20.
        var b = File.ReadAllBytes(lnk);
        Assert.Equal(0x4C, BitConverter.ToInt32(b, 0));
        Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(b.Skip(4).Take(16).ToArray()));
        Assert.Equal(0x02 | 0x04 | 0x10 | 0x40 | 0x80, BitConverter.ToInt32(b, 20));   // LinkInfo, name, working dir, icon, Unicode

        // LinkInfo starts right after the 0x4C-byte header.
        const int info = 0x4C;
        // Ansi reads up to the next zero byte, and Unicode reads two bytes at a time up to a pair
        // of zeros.
        string Ansi(int at) => Encoding.Default.GetString(b, at, Array.IndexOf(b, (byte)0, at) - at);
        string Unicode(int at)
        {
            var end = at;
            while (b[end] != 0 || b[end + 1] != 0) end += 2;
            return Encoding.Unicode.GetString(b, at, end - at);
        }
        // At offsets 16 and 28 inside LinkInfo sit the offsets of LocalBasePath and
        // LocalBasePathUnicode, both counted from the start of LinkInfo.
        Assert.Equal(target, Ansi(info + BitConverter.ToInt32(b, info + 16)));      // LocalBasePath
        Assert.Equal(target, Unicode(info + BitConverter.ToInt32(b, info + 28)));   // LocalBasePathUnicode

        // LinkInfo's first field is its own size, so this jumps to the StringData that follows it.
        var at = info + BitConverter.ToInt32(b, info);
        foreach (var expected in new[] { description, workingDir, icon })
        {
            // Each string is a 16-bit character count followed by that many UTF-16 characters with
            // no terminator; a 30-character description, for example, takes 2 + 60 bytes.
            int count = BitConverter.ToUInt16(b, at);
            Assert.Equal(expected, Encoding.Unicode.GetString(b, at + 2, 2 * count));
            at += 2 + 2 * count;
        }
        // Exactly four bytes remain for the zero TerminalBlock, so nothing else follows the
        // strings.
        Assert.Equal(b.Length, at + 4);   // then the terminal block
    }

    [Fact]
    public void Update_goes_to_the_installed_folder_and_reinstall_uninstalls_first()
    {
        using var run = new SetupRun();
        Assert.Equal(0, run.Setup("/S", "/DIR=" + run.App));

        // Without /DIR, an update must reuse the installed folder, as the log's "-> folder " line
        // shows, and it must not uninstall first.
        Assert.Equal(0, run.Setup("/S"));
        Assert.Contains("-> " + run.App + " ", run.Log);
        Assert.DoesNotContain("Uninstall from", run.Log);

        Assert.Equal(0, run.Setup("/S", "/REINSTALL"));
        var log = run.Log;
        // /REINSTALL uninstalls and then installs again into the same folder; comparing the two
        // log positions proves the order.
        Assert.True(log.IndexOf("Uninstall complete") is var u && u > 0 && u < log.IndexOf("Install complete"));
        Assert.Contains("-> " + run.App + " ", log);
        Assert.True(File.Exists(Path.Combine(run.App, "FastFolder.exe")));
        Assert.NotNull(run.Entry());
    }

    [Fact]
    public void NoDesktop_on_update_removes_the_earlier_desktop_shortcut()
    {
        using var run = new SetupRun();
        Assert.Equal(0, run.Setup("/S", "/DIR=" + run.App));
        Assert.True(File.Exists(Desktop(run)));

        // On an update, /NODESKTOP deletes the desktop shortcut the first install made, while the
        // menu shortcut stays.
        Assert.Equal(0, run.Setup("/S", "/NODESKTOP"));
        Assert.False(File.Exists(Desktop(run)));
        Assert.True(File.Exists(Menu(run, "FastFolder.lnk")));
    }

    [Fact]
    public void Uninstall_removes_shortcuts_entry_files_and_folder()
    {
        using var run = new SetupRun();
        Assert.Equal(0, run.Setup("/S", "/DIR=" + run.App));

        Assert.Equal(0, run.Setup("/uninstall", "/S"));
        Assert.False(Directory.Exists(run.App));
        Assert.False(Directory.Exists(Path.Combine(run.Dir, "FastFolder")));
        Assert.False(File.Exists(Desktop(run)));
        Assert.Null(run.Entry());
    }

    [Fact]
    public void Installed_uninstaller_removes_itself_and_its_folder_after_it_exits()
    {
        using var run = new SetupRun();
        Assert.Equal(0, run.Setup("/S", "/DIR=" + run.App));

        // The installed uninstaller logs that it scheduled its own removal and its folder's; the
        // folder disappears only after it exits, so the loop polls for up to 100 × 100 ms.
        Assert.Equal(0, run.Start(Path.Combine(run.App, "Uninstall.exe"), "/uninstall", "/S", "/LOG=" + run.LogPath));
        Assert.Contains("Scheduled removal of the uninstaller and folder", run.Log);
        Assert.Null(run.Entry());
        for (var i = 0; i < 100 && Directory.Exists(run.App); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(run.App));
    }

    [Fact]
    public void Install_closes_a_running_FastFolder_and_sweeps_old_copies()
    {
        using var run = new SetupRun();
        Assert.Equal(0, run.Setup("/S", "/DIR=" + run.App));
        // A leftover renamed copy in the app folder, which the install is expected to delete.
        var oldCopy = Path.Combine(run.App, "FastFolder.old-20260101000000.exe");
        File.WriteAllText(oldCopy, "");

        // Through a copy of mono named FastFolder, the process has the name it has on Windows.
        var named = Path.Combine(run.Dir, "bin", "FastFolder");
        Directory.CreateDirectory(Path.GetDirectoryName(named)!);
        // MainModule is the mono binary running the tests; a copy of it named FastFolder runs
        // FastFolder.exe under that process name.
        File.Copy(Process.GetCurrentProcess().MainModule!.FileName, named);
        using var app = Process.Start(run.StartInfo(named, Path.Combine(run.App, "FastFolder.exe")))!;
        Thread.Sleep(3000);   // its window is up

        // Setup must find the process by its name, log its PID and make it exit within ten
        // seconds.
        Assert.Equal(0, run.Setup("/S"));
        Assert.True(app.WaitForExit(10_000));
        Assert.Contains($"FastFolder is running (PID {app.Id})", run.Log);
        Assert.True(File.Exists(Path.Combine(run.App, "FastFolder.exe")));
        Assert.False(File.Exists(oldCopy));
    }

    [Fact]
    public void Install_runs_the_old_Inno_uninstaller_first()
    {
        using var run = new SetupRun();
        var uninstaller = Path.Combine(run.Dir, "old", "unins000.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(uninstaller)!);
        // The old uninstaller is a shell script that writes the arguments it receives to an args
        // file beside it.
        File.WriteAllText(uninstaller, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args\"\n");
        Process.Start("chmod", $"+x \"{uninstaller}\"")!.WaitForExit();
        // A legacy uninstall key, laid out the way Mono's registry stores it, whose
        // UninstallString is the quoted path of the script.
        var key = Path.Combine(run.Registry, "{8f3c6a21-5d47-4e92-9c4b-2a7f1e6b0d33}_is1");
        Directory.CreateDirectory(key);
        File.WriteAllText(Path.Combine(key, "values.xml"),
            $"<values><value name=\"UninstallString\" type=\"string\">&quot;{uninstaller}&quot;</value></values>");

        Assert.Equal(0, run.Setup("/S", "/DIR=" + run.App));
        // Setup passes the old uninstaller the flags for a fully silent run, with no restart and
        // no message boxes.
        Assert.Equal("/VERYSILENT /NORESTART /SUPPRESSMSGBOXES", File.ReadAllText(Path.Combine(run.Dir, "old", "args")).Trim());
        var log = run.Log;
        // The legacy uninstaller must finish before any file is copied.
        Assert.True(log.IndexOf("Legacy uninstaller exit code 0") is var legacy && legacy > 0 && legacy < log.IndexOf("Copying files"));
    }
}
