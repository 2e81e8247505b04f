namespace FastFolder.Setup;

/// <summary>Where <see cref="Installer"/> reports to: the wizard's window, or the log in a
/// silent run.</summary>
interface IProgressSink
{
    void Status(string text);
    /// <summary>
    /// From 0 to 100: the wizard's bar throws for a value outside that range.
    /// </summary>
    void Percent(int value);
    /// <summary>A yes/no question. <paramref name="silentAnswer"/> is the answer when there is
    /// nobody to ask.</summary>
    bool Ask(string question, bool silentAnswer);
}
