using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace FastFolder.Setup;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Numbers and dates are formatted the same way on every machine.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        // The default above covers only threads created later; the current thread needs its own
        // setting.
        Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

        var options = Parse(args);
        // Opened right after parsing so the args line comes first; the finally below closes it on
        // every exit path.
        Log.Open(options.LogPath);
        Log.Write($"FastFolder Disk Space Analyzer Setup {Installer.Version}   args: {string.Join(" ", args)}");

        try
        {
            // The returned value is the process exit code.
            return options.Silent ? RunSilent(options) : RunInteractive(options);
        }
        finally
        {
            Log.Close();
        }
    }

    private static int RunInteractive(Options options)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using var form = new SetupForm(options);
        Application.Run(form);
        Log.Write($"Exit code {form.ExitCode}");
        return form.ExitCode;
    }

    /// <summary>For scripted deployments: no window, no prompt, and a nonzero exit code that
    /// says what went wrong.</summary>
    private static int RunSilent(Options options)
    {
        var ui = new SilentSink();
        try
        {
            if (options.Uninstall)
            {
                Installer.Uninstall(options, ui);
            }
            else
            {
                // Only uninstalls first when an install is registered; Uninstall also closes a
                // running copy.
                if (options.Reinstall && Installer.ExistingInstallDir() is not null)
                    Installer.Uninstall(options, ui);
                // GetResult rethrows the SetupException itself rather than an AggregateException,
                // so the catch below gets its exit code.
                Installer.InstallAsync(options, ui, CancellationToken.None).GetAwaiter().GetResult();
            }
            Log.Write("Exit code 0");
            return 0;
        }
        catch (SetupException ex)
        {
            Log.Write($"FAILED ({ex.ExitCode}): {ex.Message}");
            return ex.ExitCode;
        }
        catch (Exception ex)
        {
            Log.Write("FAILED", ex);
            // Anything unexpected becomes exit code 1.
            return 1;
        }
    }

    /// <summary>Inno's switches are accepted alongside our own, so scripts written against
    /// the old installer keep working; switches we do not know are ignored rather than
    /// rejected.</summary>
    private static Options Parse(string[] args)
    {
        var o = new Options();

        foreach (var raw in args)
        {
            var a = raw.Trim();
            // Switches are matched upper-cased, so case does not matter; values are cut from the
            // original text, so a path keeps its case.
            var u = a.ToUpperInvariant();

            switch (u)
            {
                case "/S" or "/Q" or "-S" or "/SILENT" or "/VERYSILENT" or "/QUIET" or "--SILENT":
                    o.Silent = true; break;
                case "/UNINSTALL" or "-UNINSTALL" or "--UNINSTALL":
                    o.Uninstall = true; break;
                case "/REINSTALL":
                    o.Reinstall = true; break;
                case "/NODESKTOP":
                    o.DesktopShortcut = false; break;
                case "/NOLAUNCH":
                    o.LaunchWhenDone = false; break;
                default:
                    // Everything after the five characters of "/DIR=" or "/LOG=" is the value,
                    // surrounding quotes removed; a repeated switch overrides the earlier one.
                    if (u.StartsWith("/DIR="))
                        o.InstallDir = a.Substring(5).Trim('"');
                    else if (u.StartsWith("/LOG="))
                        o.LogPath = a.Substring(5).Trim('"');
                    break;
            }
        }

        // Unless /DIR= was given, an existing install is updated in place and a new one goes
        // to the normal place.
        if (!o.Uninstall && !args.Any(x => x.StartsWith("/DIR=", StringComparison.OrdinalIgnoreCase)))
            o.InstallDir = Installer.ExistingInstallDir() ?? Installer.DefaultInstallDir;

        // A silent run has nobody to read a "Click Finish to start it now" checkbox.
        if (o.Silent) o.LaunchWhenDone = false;

        return o;
    }

    /// <summary>Reports to no window at all: messages go to the log and questions get the
    /// answer the caller passes for a silent run.</summary>
    private sealed class SilentSink : IProgressSink
    {
        public void Status(string text) => Log.Write(text);
        public void Percent(int value) { }
        public bool Ask(string question, bool silentAnswer)
        {
            Log.Write("Question (answered " + (silentAnswer ? "yes" : "no") + " automatically): "
                      + question.Replace("\n", " "));
            return silentAnswer;
        }
    }
}
