/*
 * Shows a fixed-size dialog that moves between pages by switching which of four docked panels is
 * visible; the constructor builds all of them and shows only the install or the uninstall page.
 * The Next button drives OnNext, which copies the page's choices into the shared Options, runs
 * Installer's install or uninstall on a pool thread, and turns the outcome into ExitCode and the
 * finish text. While that work runs, _working turns both Cancel and closing the window into a
 * cancellation request, and the IProgressSink calls reach the controls through OnUi. A press on
 * the Finish page can start the app, and then closes the window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FastFolder.Setup;

/// <summary>The wizard: Install (or Uninstall), then Progress, then Finish, one page at a
/// time. It is also the <see cref="IProgressSink"/> that the work reports to.</summary>
sealed class SetupForm : Form, IProgressSink
{
    /// <summary>
    /// Shared with Installer: OnNext writes the folder, shortcut and launch choices into it before
    /// the work starts.
    /// </summary>
    private readonly Options _options;
    /// <summary>
    /// Signalled by Cancel or by closing the window while work runs, but only the install is given
    /// its token; Dispose releases it.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();

    private readonly Panel _installPage = new(), _uninstallPage = new(), _progressPage = new(), _finishPage = new();
    private readonly TextBox _folder = new();
    private readonly CheckBox _desktop = new() { Text = "Create a desktop shortcut" };
    private readonly CheckBox _launch = new() { Text = "Start FastFolder now" };
    private readonly Label _status = new(), _finishText = new();
    private readonly ProgressBar _bar = new() { Minimum = 0, Maximum = 100 };
    private readonly Button _next = new(), _cancelButton = new() { Text = "Cancel" };

    /// <summary>
    /// _working is true from the start of the work until its outcome is known, and decides what
    /// Cancel and closing do. _installed is true only after a successful install, not an uninstall,
    /// and gates both the launch box and launching.
    /// </summary>
    private bool _working, _installed;

    /// <summary>What the process exits with: 0 when done, the failure's code, or 2 when the
    /// user cancelled, as Inno's setup does.</summary>
    public int ExitCode { get; private set; } = 2;

    public SetupForm(Options options)
    {
        _options = options;
        Text = Installer.ProductName + " Setup";
        ClientSize = new Size(540, 300);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        // Null when no earlier install is recorded; it decides whether the update note is shown
        // and how the desktop box starts.
        var existing = Installer.ExistingInstallDir();
        var uninstall = options.Uninstall || Installer.RunningFromInstallDir(existing);

        // Install
        AddLine(_installPage, $"Install {Installer.ProductName} {Installer.Version} in this folder:", 20);
        _folder.SetBounds(20, 50, 400, 24);
        _folder.Text = options.InstallDir;
        var browse = new Button { Text = "Browse…" };
        browse.SetBounds(430, 49, 90, 26);
        browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog { SelectedPath = _folder.Text };
            if (dialog.ShowDialog(this) == DialogResult.OK) _folder.Text = dialog.SelectedPath;
        };
        if (existing is not null)
            AddLine(_installPage, $"Version {Installer.InstalledVersion()} is installed in {existing}. It will be updated.", 90);
        _desktop.SetBounds(20, 140, 400, 24);
        // On an update the box starts checked only if the option asks for it and a desktop
        // shortcut already exists, so an earlier choice not to have one is kept. On a fresh
        // install only the option decides.
        _desktop.Checked = options.DesktopShortcut && (existing is null || Installer.DesktopShortcutExists());
        _installPage.Controls.AddRange(new Control[] { _folder, browse, _desktop });

        // Uninstall
        AddLine(_uninstallPage, $"{Installer.ProductName} {Installer.InstalledVersion()} will be removed from " +
                                (existing ?? Path.GetDirectoryName(typeof(SetupForm).Assembly.Location)) + ".", 20);

        // Progress
        _status.SetBounds(20, 20, 500, 40);
        _bar.SetBounds(20, 70, 500, 24);
        _progressPage.Controls.AddRange(new Control[] { _status, _bar });

        // Finish
        _finishText.SetBounds(20, 20, 500, 110);
        _launch.SetBounds(20, 140, 400, 24);
        _launch.Checked = options.LaunchWhenDone;
        _finishPage.Controls.AddRange(new Control[] { _finishText, _launch });

        var buttons = new Panel { Dock = DockStyle.Bottom, Height = 50 };
        _next.SetBounds(330, 12, 90, 28);
        _cancelButton.SetBounds(430, 12, 90, 28);
        buttons.Controls.AddRange(new Control[] { _next, _cancelButton });
        // Each page fills the area above the button bar and starts hidden; from here on, only one
        // page is visible at a time.
        foreach (var page in new[] { _installPage, _uninstallPage, _progressPage, _finishPage })
        {
            page.Dock = DockStyle.Fill;
            page.Visible = false;
            Controls.Add(page);
        }
        // Added last, so it is docked first and the Fill pages take only the space left above it.
        Controls.Add(buttons);

        _next.Text = uninstall ? "Uninstall" : "Install";
        (uninstall ? _uninstallPage : _installPage).Visible = true;
        AcceptButton = _next;
        // The mode chosen here is captured once for the whole life of the window.
        _next.Click += (_, _) => OnNext(uninstall);
        // During work Cancel only signals the token; the OperationCanceledException that follows
        // leads to the finish page.
        _cancelButton.Click += (_, _) => { if (_working) _cancel.Cancel(); else Close(); };
        // Closing during work is refused and turned into a cancel request, so the window can't
        // close mid-install; once _working is false, it closes normally.
        FormClosing += (_, e) => { if (_working) { e.Cancel = true; _cancel.Cancel(); } };
    }

    private static void AddLine(Control page, string text, int top)
    {
        var label = new Label { Text = text };
        label.SetBounds(20, top, 500, 30);
        page.Controls.Add(label);
    }

    /// <summary>
    /// Async void because it is an event handler; exceptions from the work are caught below and
    /// turned into an exit code and a message.
    /// </summary>
    private async void OnNext(bool uninstall)
    {
        // The same button serves as Finish: on the finish page a press reads the launch box,
        // starts the app only after a successful install, and closes the window.
        if (_finishPage.Visible)
        {
            _options.LaunchWhenDone = _launch.Checked;
            if (_installed && _options.LaunchWhenDone) Installer.LaunchApp(_options.InstallDir);
            Close();
            return;
        }

        // The uninstall page has no inputs, so Options keeps the values it arrived with.
        if (!uninstall)
        {
            // Trimmed so spaces typed around the path don't become part of the folder name.
            _options.InstallDir = _folder.Text.Trim();
            _options.DesktopShortcut = _desktop.Checked;
        }
        _installPage.Visible = _uninstallPage.Visible = false;
        _progressPage.Visible = true;
        _next.Enabled = false;
        _cancelButton.Enabled = !uninstall;   // an uninstall runs to its end
        // Set before the await, so Cancel and closing already act as cancel requests while the
        // work starts.
        _working = true;

        string done;
        try
        {
            // Task.Run keeps the UI thread free to pump messages while the sink calls come back
            // through OnUi. For InstallAsync, Task.Run unwraps the returned task, so the await
            // waits for the whole install and rethrows its exception.
            if (uninstall)
                await Task.Run(() => Installer.Uninstall(_options, this));
            else
                await Task.Run(() => Installer.InstallAsync(_options, this, _cancel.Token));
            ExitCode = 0;
            _installed = !uninstall;
            done = uninstall ? $"{Installer.ProductName} was removed."
                             : $"{Installer.ProductName} was installed in {_options.InstallDir}.";
        }
        catch (OperationCanceledException)
        {
            // This matches the initial value, which also stands when the window closes before any
            // work starts.
            ExitCode = 2;
            done = "Setup was cancelled.";
            Log.Write("Cancelled");
        }
        catch (Exception ex)
        {
            // A SetupException carries its own code; for example, the tests expect 3 for a refused
            // or failed runtime download. Any other exception gives 1.
            ExitCode = ex is SetupException se ? se.ExitCode : 1;
            done = $"Setup did not finish:\n\n{ex.Message}\n\nThe log is at {Log.Path}";
            Log.Write($"FAILED ({ExitCode})", ex);
        }
        // Cleared before the finish page appears, so Finish and closing behave normally again.
        _working = false;

        _finishText.Text = done;
        // After a failure, a cancel or an uninstall there is nothing to start, so the box stays
        // hidden.
        _launch.Visible = _installed;
        _progressPage.Visible = false;
        _finishPage.Visible = true;
        _next.Text = "Finish";
        _next.Enabled = true;
        // The work is over, and Finish both ends the run and closes the window.
        _cancelButton.Visible = false;
    }

    // IProgressSink: the work runs off the UI thread, so each call is handed to it.

    public void Status(string text) => OnUi(() => _status.Text = text);

    public void Percent(int value) => OnUi(() => _bar.Value = value);

    /// <summary>
    /// From the worker thread, Invoke blocks until the message box is answered, so yes is set
    /// before it is returned.
    /// </summary>
    public bool Ask(string question, bool silentAnswer)
    {
        var yes = false;
        OnUi(() => yes = MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo,
                                         MessageBoxIcon.Question) == DialogResult.Yes);
        return yes;
    }

    /// <summary>
    /// From a worker thread, Invoke runs the action on the UI thread and waits for it to finish; on
    /// the UI thread the action runs at once.
    /// </summary>
    private void OnUi(Action action)
    {
        if (InvokeRequired) Invoke(action);
        else action();
    }

    /// <summary>
    /// The token source is released together with the form, but only on an explicit dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) _cancel.Dispose();
        base.Dispose(disposing);
    }
}
