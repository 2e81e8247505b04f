namespace FastFolder.Setup;

/// <summary>What the user chose. Loaded from the command line first; the wizard fills in
/// whatever was not already decided there.</summary>
sealed class Options
{
    public bool Silent      { get; set; }
    public bool Uninstall   { get; set; }
    /// <summary>Close a running copy and install over it, without asking.</summary>
    public bool Reinstall   { get; set; }

    /// <summary>
    /// Defaults hold only until Parse, which swaps InstallDir for an existing install's folder
    /// unless /DIR= was given.
    /// </summary>
    public string InstallDir      { get; set; } = Installer.DefaultInstallDir;
    public bool   DesktopShortcut { get; set; } = true;
    public bool   LaunchWhenDone  { get; set; } = true;

    public string? LogPath { get; set; }
}
