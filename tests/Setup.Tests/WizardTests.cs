/*
 * Drives Setup's own entry point inside the test process, pressing wizard buttons from a WinForms
 * timer that runs on the wizard's own message loop. Each test uses its SetupRun folder as the
 * current directory, and the constructor removes the product's uninstall key so earlier installs
 * don't leak in. The tests chain wizard runs: they first install through the wizard, then run it
 * again to cancel, to uninstall, or to read the defaults it shows. One test instead runs the
 * installed uninstaller as a separate process and presses keys through xdotool, and another finds
 * the launched app through /proc.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace FastFolder.Setup.Tests;

/// <summary>The wizard, run in this process through Setup's own Main as a user starts it, with
/// its buttons pressed. Mono reads MONO_REGISTRY_PATH once, so these share one registry, emptied
/// before each test; the working folder is the test's own.</summary>
public sealed class WizardTests : IDisposable
{
    private static readonly string RegistryDir = Path.Combine(Path.GetTempPath(), "ffwizard-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Child processes started through this run use its own registry folder, while calls made in
    /// this process use RegistryDir.
    /// </summary>
    private readonly SetupRun _run = new();
    /// <summary>
    /// Saved so that Dispose can restore the process's working folder.
    /// </summary>
    private readonly string _cwd = Environment.CurrentDirectory;

    static WizardTests() => Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryDir);

    public WizardTests()
    {
        // Deleting the product's uninstall key keeps one test's install from looking like an
        // existing install to the next test.
        Registry.LocalMachine.DeleteSubKeyTree(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\FastFolder", throwOnMissingSubKey: false);
        // Setup resolves Program Files, the Start Menu and the desktop under the working folder,
        // so each test's install lands in its own folder.
        Environment.CurrentDirectory = _run.Dir;
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = _cwd;
        _run.Dispose();
    }

    /// <summary>
    /// Walks the whole control tree depth first, since the buttons and boxes sit inside page
    /// panels.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Single fails the test if no control, or more than one, has this text.
    /// </summary>
    private static T Find<T>(Form form, string text) where T : Control =>
        All(form).OfType<T>().Single(c => c.Text == text);

    /// <summary>Runs Setup.exe's Main with <paramref name="args"/>; once the window is up,
    /// <paramref name="prepare"/> sets it up and the buttons named in <paramref name="clicks"/>
    /// are pressed in turn, each as soon as it shows.</summary>
    private int Wizard(string[] args, Action<Form>? prepare, params string[] clicks)
    {
        // Index of the next button in clicks; while it is 0, prepare runs on each tick until the
        // first press.
        var next = 0;
        var clock = Stopwatch.StartNew();
        using var timer = new Timer { Interval = 100 };
        // Main's message loop pumps this timer as well, so each tick runs on the wizard's UI
        // thread.
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault();
            // Nothing happens until the form exists and is shown.
            if (form is null || !form.Visible) return;
            if (next == 0) prepare?.Invoke(form);
            // A button counts only when it is visible and enabled; Finish, for example, is pressed
            // only after the work ends and the Next button has been renamed and enabled again.
            var button = All(form).OfType<Button>().FirstOrDefault(b => b.Text == clicks[next] && b.Visible && b.Enabled);
            // Stops after the last press, so clicks is never indexed past its end.
            if (button is not null && ++next == clicks.Length) timer.Stop();
            button?.PerformClick();
            // After 60 seconds the message loop is ended, so a stuck wizard can't hang the test
            // run, and Main returns.
            if (clock.Elapsed > TimeSpan.FromSeconds(60)) Application.ExitThread();
        };
        timer.Start();
        // Main is invoked through reflection with the given arguments plus /LOG=, and its int
        // return value is the exit code.
        var main = typeof(Installer).Assembly.EntryPoint!;
        return (int)main.Invoke(null, new object[] { args.Append("/LOG=" + _run.LogPath).ToArray() })!;
    }

    private void InstallWithoutDesktopShortcut(bool launch)
    {
        // Empty arguments start a fresh install; prepare fills in the folder and sets both check
        // boxes before Install is pressed.
        Assert.Equal(0, Wizard(new string[0], form =>
        {
            All(form).OfType<TextBox>().Single().Text = _run.App;
            Find<CheckBox>(form, "Create a desktop shortcut").Checked = false;
            Find<CheckBox>(form, "Start FastFolder now").Checked = launch;
        }, "Install", "Finish"));
    }

    [Fact]
    public void Wizard_installs_in_the_chosen_folder_and_starts_FastFolder()
    {
        InstallWithoutDesktopShortcut(launch: true);

        Assert.True(File.Exists(Path.Combine(_run.App, "FastFolder.exe")));
        Assert.True(File.Exists(Path.Combine(_run.App, "Uninstall.exe")));
        // ExistingInstallDir reads this process's registry, which the wizard has just written.
        Assert.Equal(_run.App, Installer.ExistingInstallDir());
        Assert.False(File.Exists(Path.Combine(_run.Dir, "FastFolder.lnk")));

        var exe = Path.Combine(_run.App, "FastFolder.exe");
        // The wizard starts the app as a separate process; the /proc command lines find it by the
        // path of FastFolder.exe, and it is killed so it doesn't outlive the test.
        var started = Directory.GetDirectories("/proc").Select(Path.GetFileName)
            .Where(pid => pid.All(char.IsDigit) && CommandLine(pid).Contains(exe)).ToList();
        Assert.NotEmpty(started);
        foreach (var pid in started) Process.GetProcessById(int.Parse(pid)).Kill();
    }

    private static string CommandLine(string pid)
    {
        try { return File.ReadAllText($"/proc/{pid}/cmdline"); }
        catch (IOException) { return ""; }   // it ended meanwhile
    }

    [Fact]
    public void Wizard_uninstall_removes_everything_and_cancel_leaves_it()
    {
        InstallWithoutDesktopShortcut(launch: false);

        // Cancel before any work closes the window, which leaves the exit code at 2 and the
        // install as it was.
        Assert.Equal(2, Wizard(new[] { "/uninstall" }, null, "Cancel"));
        Assert.True(File.Exists(Path.Combine(_run.App, "FastFolder.exe")));
        Assert.NotNull(Installer.ExistingInstallDir());

        Assert.Equal(0, Wizard(new[] { "/uninstall" }, null, "Uninstall", "Finish"));
        Assert.False(Directory.Exists(_run.App));
        Assert.False(Directory.Exists(Path.Combine(_run.Dir, "FastFolder")));
        Assert.Null(Installer.ExistingInstallDir());
    }

    [Fact]
    public void Installed_uninstaller_removes_itself_when_its_window_closes_late()
    {
        Assert.Equal(0, _run.Setup("/S", "/DIR=" + _run.App));
        using var wizard = Process.Start(_run.StartInfo("mono", Path.Combine(_run.App, "Uninstall.exe"), "/uninstall", "/LOG=" + _run.LogPath))!;
        // xdotool waits for the uninstaller's window by its exact title and returns the window's
        // id.
        var window = Xdotool("search", "--sync", "--name", $"^{Installer.ProductName} Setup$");
        Xdotool("windowfocus", "--sync", window, "key", "Return");   // Uninstall
        for (var i = 0; i < 100 && !_run.Log.Contains("Uninstall complete"); i++) Thread.Sleep(100);
        Thread.Sleep(4000);                                           // the Finish page stays up
        Xdotool("windowfocus", "--sync", window, "key", "Return");   // Finish

        // The wizard process must have exited before its folder can be checked.
        Assert.True(wizard.WaitForExit(30_000));
        for (var i = 0; i < 100 && Directory.Exists(_run.App); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(_run.App));
    }

    private string Xdotool(params string[] args) => SignedInstallers.Tool(_run.StartInfo("xdotool", args)).Trim();

    [Fact]
    public void Wizard_update_keeps_the_earlier_desktop_shortcut_choice()
    {
        InstallWithoutDesktopShortcut(launch: false);

        bool? desktop = null;
        // The wizard is opened over an install made without a desktop shortcut; prepare reads the
        // box's starting value, and Cancel then exits with 2.
        Assert.Equal(2, Wizard(new string[0], form => desktop = Find<CheckBox>(form, "Create a desktop shortcut").Checked, "Cancel"));
        Assert.False(desktop);
    }
}
