using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace FastFolder.Setup;

/// <summary>File copying, shortcut creation, registration and removal. Knows nothing about
/// the window it is driven from.</summary>
static class Installer
{
    public const string ProductName = "FastFolder Disk Space Analyzer";
    /// <summary>
    /// ShortName is the folder name under Program Files and under the Start Menu, and also the
    /// process name CloseRunningApp looks for.
    /// </summary>
    public const string ShortName   = "FastFolder";
    public const string Publisher   = "Eltavik Media and Technologies Private Limited";
    /// <summary>
    /// Both names are joined to the install folder wherever they are used, and the uninstall
    /// entry's command lines point at UninstallerName.
    /// </summary>
    public const string ExeName         = "FastFolder.exe";
    public const string UninstallerName = "Uninstall.exe";

    /// <summary>Where a per-machine install lives, under Program Files.</summary>
    public static string DefaultInstallDir
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ShortName);

    /// <summary>The setup's own version.</summary>
    public static string Version
        => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    // ------------------------------------------------------------------ status

    /// <summary>Install location of an existing FastFolder, from our uninstall key.</summary>
    public static string? ExistingInstallDir() =>
        ReadOurValue("InstallLocation")?.TrimEnd('\\');

    public static string? InstalledVersion() => ReadOurValue("DisplayVersion");

    public static bool DesktopShortcutExists() => File.Exists(DesktopShortcutPath());

    /// <summary>True if this Setup.exe is already sitting in <paramref name="installDir"/>,
    /// i.e. the user double-clicked the uninstaller instead of installing.</summary>
    public static bool RunningFromInstallDir(string? installDir)
    {
        // With no install to compare against, the answer is always false.
        if (installDir is null) return false;
        // Both sides lose any trailing backslash before comparing, because InstallLocation is
        // stored with one.
        var here = (Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "")
                   .TrimEnd('\\');
        return string.Equals(here, installDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    // --------------------------------------------------------------- registry

    private const string UninstallKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\FastFolder";
    /// <summary>
    /// Only read, to find the legacy uninstaller; Uninstall never deletes this key.
    /// </summary>
    private const string LegacyInnoKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{8F3C6A21-5D47-4E92-9C4B-2A7F1E6B0D33}_is1";

    /// <summary>
    /// A missing key, a non-string value, blank text or any exception all come back as null, which
    /// callers read as "not installed".
    /// </summary>
    private static string? ReadOurValue(string name)
    {
        try
        {
            // The 64-bit view is named explicitly so a 32-bit process reads the same key
            // WriteUninstallEntry wrote.
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key  = hive.OpenSubKey(UninstallKey);
            var value = key?.GetValue(name) as string;
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch { return null; }
    }

    // ---------------------------------------------------------------- install

    /// <summary>Does the install, through <paramref name="ui"/> for reporting. Throws
    /// <see cref="SetupException"/> on a failure that should stop it.</summary>
    public static async Task InstallAsync(Options o, IProgressSink ui, CancellationToken ct)
    {
        Log.Write($"Install {ProductName} {Version} -> {o.InstallDir}  " +
                  $"(silent={o.Silent}, desktop={o.DesktopShortcut}, launch={o.LaunchWhenDone})");

        // Progress bands: 0-5 closing the app, 5-10 legacy removal, 10-60 the runtime, 60-75
        // files, 75-88 shortcuts, 88-100 registration.
        ui.Percent(0);
        ui.Status("Checking for a running copy…");
        // Closed before anything is removed or written, so its exe is not held open, and so it is
        // stopped before the legacy uninstaller runs.
        CloseRunningApp();
        ui.Percent(5);

        // Done before writing, so anything the legacy uninstaller removes from the same folder is
        // written again afterwards.
        RemoveLegacyInnoInstall(ui);
        ui.Percent(10);

        // The runtime comes before the copy; if the user declines to go on without it, setup stops
        // before the install folder is even created.
        await EnsureRuntimeAsync(o, ui, ct);
        ui.Percent(60);

        ui.Status("Copying files…");
        // CreateDirectory does nothing when the folder exists, so a reinstall over an existing
        // folder goes through.
        Directory.CreateDirectory(o.InstallDir);
        // Swept before writing, so any copy this run moves aside stays until the next install,
        // when nothing should hold it open.
        SweepOldExes(o.InstallDir);   // from earlier updates

        // Never overwrite in place: a running copy holds its file open. Delete it, or move
        // it aside when that fails, and then write.
        WritePayload(o.InstallDir, "payload.FastFolder.exe", ExeName);
        WritePayload(o.InstallDir, "payload.README.txt",     "README.txt");
        CopySelfAsUninstaller(o.InstallDir);
        ui.Percent(75);

        ui.Status("Creating shortcuts…");
        var exe  = Path.Combine(o.InstallDir, ExeName);
        var menu = StartMenuFolder();
        Directory.CreateDirectory(menu);
        Shortcuts.Create(Path.Combine(menu, "FastFolder.lnk"), exe, o.InstallDir,
                         ProductName, exe);
        Shortcuts.Create(Path.Combine(menu, "Uninstall FastFolder.lnk"),
                         Path.Combine(o.InstallDir, UninstallerName), o.InstallDir,
                         "Uninstall FastFolder Disk Space Analyzer", exe);

        var desktop = DesktopShortcutPath();
        // The desktop shortcut is the all-users one, the same path DesktopShortcutExists and
        // Uninstall use.
        if (o.DesktopShortcut)
            Shortcuts.Create(desktop, exe, o.InstallDir, ProductName, exe);
        else if (File.Exists(desktop))   // reinstall where it had one but this time it is off
            File.Delete(desktop);
        Log.Write("Shortcuts created");
        ui.Percent(88);

        ui.Status("Registering…");
        // Registration is last, so Add/Remove Programs only lists an install whose files and
        // shortcuts are in place, and the size it records counts the files just written.
        WriteUninstallEntry(o.InstallDir);
        ui.Percent(100);
        ui.Status("Finished.");
        Log.Write("Install complete");
    }

    /// <summary>Installs the .NET Desktop Runtime if it is missing.</summary>
    private static async Task EnsureRuntimeAsync(Options o, IProgressSink ui, CancellationToken ct)
    {
        var found = Runtime.Find();
        if (found is not null)
        {
            Log.Write($"Runtime present: Microsoft.WindowsDesktop.App {found}");
            ui.Status($"{Runtime.DisplayName} is already installed ({found}).");
            return;
        }

        Log.Write("Runtime missing");
        ui.Status($"Downloading the {Runtime.DisplayName}…");

        string installer;
        // Cancellation is left out of the catch below, so a cancel propagates instead of turning
        // into a "continue anyway?" question.
        try
        {
            // Download progress p runs 0 to 100 and maps onto 10 to 45 of the bar: p = 50 gives 10
            // + 17 = 27. Installing then jumps to 48.
            installer = await Runtime.DownloadAsync(new Progress<double>(p =>
            {
                ui.Status($"Downloading the {Runtime.DisplayName}… {p:0} %");
                ui.Percent(10 + (int)(p * 0.35));
            }), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Write("Runtime download failed", ex);
            // Not fatal: the app can still be put down, and this makes the dependency one
            // that is asked about rather than a hard wall.
            var proceed = ui.Ask(
                $"The {Runtime.DisplayName} could not be downloaded:\n\n{ex.Message}\n\n" +
                "Install FastFolder anyway? It will not start until the runtime is " +
                "installed from https://dotnet.microsoft.com/download/dotnet/8.0 (Desktop Runtime, x64).",
                silentAnswer: false);
            // A silent run answers false here, so it stops with exit code 3 rather than installing
            // an app that cannot start.
            if (!proceed) throw new SetupException(3, ".NET Desktop Runtime 8 is required and could not be downloaded: " + ex.Message);
            // Going on returns without the runtime; the rest of the install proceeds as normal.
            return;
        }

        ui.Status($"Installing the {Runtime.DisplayName}… this can take a couple of minutes.");
        ui.Percent(48);
        // Install blocks until the runtime installer exits, so it runs on the thread pool to keep
        // the caller's thread free; the token only stops it from starting.
        var ok = await Task.Run(() => Runtime.Install(installer), ct);
        // The downloaded installer is deleted whether or not it succeeded; a failed delete is
        // ignored.
        try { File.Delete(installer); } catch { }

        if (!ok)
            throw new SetupException(3, "The .NET Desktop Runtime 8 installer reported a failure. See the log.");
    }

    // -------------------------------------------------------------- uninstall

    public static void Uninstall(Options o, IProgressSink ui)
    {
        // Without a registry entry, the folder this uninstaller runs from is taken as the install
        // folder.
        var dir = ExistingInstallDir() ?? Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)!;
        Log.Write($"Uninstall from {dir} (silent={o.Silent})");

        ui.Status("Closing FastFolder…");
        // Closed first so no file in the folder is held open when it is deleted.
        CloseRunningApp();
        ui.Percent(15);

        ui.Status("Removing shortcuts…");
        TryDelete(DesktopShortcutPath());
        var menu = StartMenuFolder();
        if (Directory.Exists(menu))
        {
            // Every file in the Start Menu folder goes, not only the two shortcuts, because a
            // non-recursive Directory.Delete fails on a folder that is not empty.
            foreach (var f in Directory.GetFiles(menu)) TryDelete(f);
            try { Directory.Delete(menu); } catch (Exception ex) { Log.Write("Start Menu folder", ex); }
        }
        ui.Percent(40);

        ui.Status("Unregistering…");
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // With throwOnMissingSubKey false, a second uninstall, or one after the entry was
            // removed by hand, passes through here without error.
            hive.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
            Log.Write("Registry entry removed");
        }
        catch (Exception ex) { Log.Write("Registry entry", ex); }
        ui.Percent(60);

        ui.Status("Removing files…");
        var self = System.Reflection.Assembly.GetExecutingAssembly().Location;
        foreach (var f in Directory.Exists(dir) ? Directory.GetFiles(dir) : Array.Empty<string>())
        {
            // Matched by exact path string, ignoring case, against this process's own exe.
            if (string.Equals(f, self, StringComparison.OrdinalIgnoreCase))
                continue;                  // a file cannot delete itself
            TryDelete(f);
        }
        ui.Percent(90);

        // True when this process runs from inside the install folder, as when started through the
        // uninstall entry.
        if (string.Equals(Path.GetDirectoryName(self), dir, StringComparison.OrdinalIgnoreCase))
        {
            // The uninstaller is the one file left and it is us. cmd.exe, started as this process
            // exits, waits for it to close, then removes both it and the now-empty folder. The paths go
            // in through the environment so that cmd.exe does not parse them.
            var cmd = "/c ping -n 3 127.0.0.1 >nul & del /f /q \"%FASTFOLDER_UNINSTALL_SELF%\" & rmdir /q \"%FASTFOLDER_UNINSTALL_DIR%\"";
            // UseShellExecute must be false for EnvironmentVariables to apply. ping -n 3 gives
            // about two seconds for this process to exit before del runs; rmdir without /s removes
            // the folder only if it is empty by then, so a file that could not be deleted leaves
            // it in place.
            var start = new ProcessStartInfo("cmd.exe", cmd) { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
            start.EnvironmentVariables["FASTFOLDER_UNINSTALL_SELF"] = self;
            start.EnvironmentVariables["FASTFOLDER_UNINSTALL_DIR"]  = dir;
            // ProcessExit fires after Main has returned, so cmd.exe starts during the last moments
            // of shutdown.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Process.Start(start);
            Log.Write("Scheduled removal of the uninstaller and folder");
        }
        else
        {
            // Removed from Add/Remove Programs by hand: there is no uninstaller left to
            // wait for, so the folder can go at once.
            try { Directory.Delete(dir, recursive: true); }
            catch (Exception ex) { Log.Write("Install folder", ex); }
        }
        ui.Percent(100);
        ui.Status("Finished.");
        Log.Write("Uninstall complete");
    }

    /// <summary>Closes every running FastFolder, wherever it was started from. Polite first,
    /// force after a grace period.</summary>
    private static void CloseRunningApp()
    {
        // Matched by process name only, without ".exe", so a copy started from any folder is
        // closed too.
        var running = Process.GetProcessesByName(ShortName);
        if (running.Length == 0) return;

        Log.Write($"FastFolder is running (PID {string.Join(", ", running.Select(p => p.Id))}) - closing it");

        // CloseMainWindow only asks the app to close, as if the user had done it, and returns
        // without waiting.
        foreach (var p in running)
            try { p.CloseMainWindow(); } catch { /* windowless; Kill takes it below */ }

        // Two seconds for a polite close before anything is killed.
        Thread.Sleep(2000);

        // Queried again so only copies still running after the grace period are killed. One that
        // exits between the query and Kill throws, which is logged and skipped.
        foreach (var p in Process.GetProcessesByName(ShortName))
        {
            try
            {
                p.Kill();
                // Waits up to five seconds per process for the kill to take effect.
                p.WaitForExit(5000);
                Log.Write($"Killed PID {p.Id}");
            }
            catch (Exception ex) { Log.Write($"Could not close PID {p.Id}", ex); }
        }

        Thread.Sleep(500);   // let the files release
    }

    /// <summary>An earlier version shipped an Inno Setup installer. Run its uninstaller first
    /// so what it left does not survive alongside the new install. Inno's exit code is not
    /// checked.</summary>
    private static void RemoveLegacyInnoInstall(IProgressSink ui)
    {
        string? uninstaller = null;
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key  = hive.OpenSubKey(LegacyInnoKey);
            // The stored command is quoted; the quotes are stripped so File.Exists and
            // ProcessStartInfo get a bare path.
            uninstaller = (key?.GetValue("UninstallString") as string)?.Trim('"');
        }
        catch { }

        // No entry, an unreadable key, or an uninstaller that is already gone all mean there is
        // nothing to run.
        if (uninstaller is null || !File.Exists(uninstaller)) return;

        Log.Write("Legacy Inno Setup install found; running " + uninstaller + " /VERYSILENT");
        ui.Status("Removing the previous version…");
        try
        {
            var start = new ProcessStartInfo(uninstaller, "/VERYSILENT /NORESTART /SUPPRESSMSGBOXES")
            {
                UseShellExecute = false,
            };
            using var p = Process.Start(start)!;
            // Waits at most two minutes. If it is still running by then, reading ExitCode throws
            // and ends in the catch below, so setup carries on.
            p.WaitForExit(120_000);
            Log.Write($"Legacy uninstaller exit code {p.ExitCode}");
        }
        catch (Exception ex)
        {
            // The files it would have removed are about to be overwritten anyway, so carry on.
            Log.Write("Legacy uninstall failed; continuing", ex);
        }
    }

    // ------------------------------------------------------------------ files

    /// <summary>Extracts one embedded payload to <paramref name="fileName"/>, moving any
    /// copy that is in use out of the way first. A running copy holds its file open, so
    /// <c>File.Delete</c> alone can fail.</summary>
    private static void WritePayload(string dir, string resource, string fileName)
    {
        var dest = Path.Combine(dir, fileName);
        // Resource names must match the embedded payloads exactly; a missing one stops setup with
        // exit code 1.
        using var src = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(resource)
            ?? throw new SetupException(1, "This setup is missing its " + fileName + ". It was not built correctly.");

        if (File.Exists(dest))
        {
            try { File.Delete(dest); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Move it rather than fight it; the stray ".old" copies are swept on the
                // next install.
                var moved = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(fileName)}.old-{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(fileName)}");
                // For the exe the moved copy is named FastFolder.old-yyyyMMddHHmmss.exe, which
                // matches the "*.old-*.exe" pattern in SweepOldExes.
                File.Move(dest, moved);
                Log.Write($"{fileName} was in use; moved aside as {Path.GetFileName(moved)}");
            }
        }

        // FileMode.Create truncates anything at dest, and FileShare.None keeps other processes out
        // while it is written.
        using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
            src.CopyTo(fs);
        Log.Write($"Wrote {dest} ({new FileInfo(dest).Length:N0} bytes)");
    }

    /// <summary>The uninstaller is this very program, copied in. Same trick as above when
    /// the Uninstall.exe being replaced is in use.</summary>
    private static void CopySelfAsUninstaller(string dir)
    {
        var self = System.Reflection.Assembly.GetExecutingAssembly().Location;
        var dest = Path.Combine(dir, UninstallerName);
        // When this is already the installed Uninstall.exe, copying it onto itself would fail, so
        // nothing is done.
        if (string.Equals(self, dest, StringComparison.OrdinalIgnoreCase)) return;

        try { File.Copy(self, dest, overwrite: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Named the same way as in WritePayload, so SweepOldExes removes it on the next
            // install.
            var moved = Path.Combine(dir, $"Uninstall.old-{DateTime.Now:yyyyMMddHHmmss}.exe");
            File.Move(dest, moved);
            File.Copy(self, dest, overwrite: true);
        }
        Log.Write("Wrote " + dest);
    }

    /// <summary>Removes copies moved aside by an earlier install.</summary>
    private static void SweepOldExes(string dir)
    {
        // TryDelete logs and skips a failure, so a copy still in use simply waits for a later
        // install.
        foreach (var f in Directory.GetFiles(dir, "*.old-*.exe"))
            TryDelete(f);
    }

    // ------------------------------------------------------------- registry

    private static void WriteUninstallEntry(string dir)
    {
        var exe = Path.Combine(dir, ExeName);
        var un  = Path.Combine(dir, UninstallerName);
        // Sums only the top-level files, then converts to whole kilobytes by integer division, as
        // EstimatedSize expects KB: 3,500,000 bytes gives 3,417.
        var sizeKb = Directory.GetFiles(dir).Sum(f => new FileInfo(f).Length) / 1024;

        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // CreateSubKey opens the key when it exists, so a reinstall overwrites the values in
        // place.
        using var key  = hive.CreateSubKey(UninstallKey, writable: true)!;
        key.SetValue("DisplayName",          ProductName);
        key.SetValue("DisplayVersion",       Version);
        key.SetValue("Publisher",            Publisher);
        // Stored with a trailing backslash; ExistingInstallDir strips it again.
        key.SetValue("InstallLocation",      dir + "\\");
        key.SetValue("DisplayIcon",          exe);
        // Quoted because the path under Program Files contains a space. /uninstall sets
        // Options.Uninstall; the added /S also makes the run silent.
        key.SetValue("UninstallString",      $"\"{un}\" /uninstall");
        key.SetValue("QuietUninstallString", $"\"{un}\" /uninstall /S");
        key.SetValue("InstallDate",          DateTime.Now.ToString("yyyyMMdd"));
        key.SetValue("EstimatedSize",        (int)sizeKb, RegistryValueKind.DWord);
        // ModifyPath starts the uninstaller with no switches, so neither silent nor an uninstall;
        // NoModify 0 lets it be offered, and NoRepair 1 hides repair.
        key.SetValue("ModifyPath",           $"\"{un}\"");
        key.SetValue("NoModify",             0, RegistryValueKind.DWord);
        key.SetValue("NoRepair",             1, RegistryValueKind.DWord);
        Log.Write("Registered in Add/Remove Programs");
    }

    // -------------------------------------------------------------- helpers

    private static string StartMenuFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), ShortName);

    private static string DesktopShortcutPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                     "FastFolder.lnk");

    /// <summary>
    /// Never throws: a missing file is skipped quietly and any failure is only logged.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) { File.Delete(path); Log.Write("Deleted " + path); } }
        catch (Exception ex) { Log.Write("Could not delete " + path, ex); }
    }

    /// <summary>Launches FastFolder through Explorer, which is not elevated, so the app runs
    /// as the logged-on user rather than inheriting this elevated process. Falls back to
    /// starting it directly.</summary>
    public static void LaunchApp(string dir)
    {
        var exe = Path.Combine(dir, ExeName);
        try
        {
            // The exe path is quoted so a folder with spaces stays one argument to Explorer.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + exe + "\"")
            {
                UseShellExecute = true,
            });
            Log.Write("Launched the app via Explorer");
        }
        catch (Exception ex)
        {
            // Fall back to launching directly rather than leave the user with nothing.
            Log.Write("Launch via Explorer failed; launching directly", ex);
            try
            {
                // This fallback starts the app from this process, so it inherits this process's
                // elevation.
                Process.Start(new ProcessStartInfo(exe)
                {
                    UseShellExecute  = true,
                    WorkingDirectory = dir,
                });
            }
            catch (Exception inner) { Log.Write("Launch failed", inner); }
        }
    }
}

/// <summary>Raised by <see cref="Installer"/> for a failure that should stop the run.</summary>
sealed class SetupException : Exception
{
    /// <summary>
    /// Becomes the process exit code of a silent run: 1 for a missing payload, 3 for the runtime.
    /// </summary>
    public int ExitCode { get; }
    public SetupException(int exitCode, string message) : base(message) => ExitCode = exitCode;
}
