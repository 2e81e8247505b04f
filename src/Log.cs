using System;
using System.IO;

namespace FastFolder.Setup;

/// <summary>What the wizard did, written without anyone having to ask for it, so an install
/// that goes wrong is reconstructable rather than a single un-reproducible red message.</summary>
static class Log
{
    /// <summary>
    /// Writes are serialized because download progress can be reported from another thread.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Null before Open, after Close, or when the file could not be opened; Write then does
    /// nothing.
    /// </summary>
    private static StreamWriter? _writer;

    /// <summary>Where this run's log went. Always somewhere: a silent install is exactly the
    /// case with nobody to point at one.</summary>
    public static string Path { get; private set; } = "";

    public static void Open(string? requestedPath)
    {
        // Without /LOG= the log goes to the temp folder under a fixed name, replaced by the next
        // run.
        Path = string.IsNullOrWhiteSpace(requestedPath)
            ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FastFolder-Setup.log")
            : requestedPath;
        // AutoFlush writes each line through at once, so a crash leaves the log complete up to
        // that point.
        try
        {
            // A run never appends: each run's log stands on its own.
            _writer = new StreamWriter(Path, append: false, System.Text.Encoding.UTF8)
            { AutoFlush = true };
        }
        catch { _writer = null; }   // an unwritable log is better than a refusal to install
    }

    public static void Write(string message)
    {
        lock (Gate)
        {
            _writer?.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}");
        }
    }

    public static void Write(string message, Exception ex) => Write($"{message}: {ex.GetType().Name}: {ex.Message}");

    public static void Close()
    {
        lock (Gate) { _writer?.Dispose(); _writer = null; }
    }
}
