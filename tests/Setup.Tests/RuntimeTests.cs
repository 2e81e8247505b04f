/*
 * Tests how Setup finds, downloads, checks and runs the desktop runtime, each in a SetupRun whose
 * runtime folder starts empty. SignedInstallers is shared by the class: it uses Mono's makecert,
 * cert2spc and signcode to sign copies of the runtime installer under two subjects, then alters
 * one copy. NewRun makes each run's HOME trust that root. FileServer serves one file or a 404 on a
 * loopback port, and its URL reaches Setup through FASTFOLDER_SETUP_RUNTIME_URL. The assertions
 * read Setup's exit code, its log and the files it leaves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace FastFolder.Setup.Tests;

/// <summary>The runtime-installer stand-in signed with Mono's tools, as MONO-NOTES describes:
/// by "Microsoft Corporation", by someone else, and by Microsoft and then changed.</summary>
public sealed class SignedInstallers : IDisposable
{
    /// <summary>
    /// A fresh folder for each fixture; the tools use it as both working folder and HOME, so their
    /// keys and certificates land here and Dispose removes them.
    /// </summary>
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "ffsign-" + Guid.NewGuid().ToString("N"));
    public string Root => Path.Combine(Dir, "root.cer");
    /// <summary>
    /// The unsigned runtime installer from the test output, which Sign copies before signing it.
    /// </summary>
    public string Unsigned => Path.Combine(SetupRun.Bin, "windowsdesktop-runtime-win-x64.exe");
    public string Microsoft { get; }
    public string OtherName { get; }
    public string Changed => Path.Combine(Dir, "changed.exe");

    public SignedInstallers()
    {
        Directory.CreateDirectory(Dir);
        // A self-signed root whose private key, root.pvk, issues each publisher certificate below.
        Tool("makecert", "-r", "-n", "CN=Test Root", "-sv", "root.pvk", "root.cer");
        Microsoft = Sign("CN=Microsoft Corporation", "microsoft");
        OtherName = Sign("CN=Someone Else", "other");
        // Changed starts from the Microsoft-signed copy, so the altered byte is the only thing
        // that separates it from a valid signature.
        var bytes = File.ReadAllBytes(Microsoft);
        bytes[0x300] ^= 0xFF;   // in the code, which the signed hash covers
        File.WriteAllBytes(Changed, bytes);
    }

    /// <summary>
    /// Makes a certificate for the subject, issued by the test root, converts it to an SPC and
    /// signs a copy of the unsigned installer with it. name keeps the files of each call apart, and
    /// the copy's path is returned.
    /// </summary>
    private string Sign(string subject, string name)
    {
        Tool("makecert", "-n", subject, "-ic", "root.cer", "-iv", "root.pvk", "-sv", name + ".pvk", name + ".cer");
        Tool("cert2spc", name + ".cer", name + ".spc");
        var exe = Path.Combine(Dir, name + ".exe");
        File.Copy(Unsigned, exe);
        Tool("signcode", "-spc", name + ".spc", "-v", name + ".pvk", exe);
        return exe;
    }

    private void Tool(string file, params string[] args)
    {
        // Each argument is wrapped in quotes so that paths with spaces stay a single argument.
        var start = new ProcessStartInfo(file, string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
        { UseShellExecute = false, WorkingDirectory = Dir };
        // Anything the tools write under HOME stays inside Dir and is deleted with it.
        start.EnvironmentVariables["HOME"] = Dir;
        Tool(start);
    }

    /// <summary>Runs a tool, which must succeed, and returns what it printed.</summary>
    public static string Tool(ProcessStartInfo start)
    {
        // Output is redirected and read to its end before WaitForExit, so a full pipe can't stall
        // the tool while the test waits for it.
        start.RedirectStandardOutput = true;
        using var p = Process.Start(start)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // A nonzero exit fails the test at once, before anything relies on the tool's files.
        Assert.Equal(0, p.ExitCode);
        return output;
    }

    public void Dispose()
    {
        // Best-effort cleanup: a failed delete is swallowed so it can't fail the test run.
        try { Directory.Delete(Dir, recursive: true); } catch { }
    }
}

/// <summary>Serves one file over HTTP on 127.0.0.1, or 404 when there is none.</summary>
sealed class FileServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port; Url reads it back from LocalEndpoint after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly byte[]? _body;

    public FileServer(string? file)
    {
        // Read once here, so every request gets the same bytes.
        _body = file is null ? null : File.ReadAllBytes(file);
        _listener.Start();
        // Not awaited: requests are served in the background until Dispose stops the listener,
        // which makes the pending accept throw and ServeAsync return.
        Task.Run(ServeAsync);
    }

    public string Url => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/windowsdesktop-runtime-win-x64.exe";

    private async Task ServeAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            using (client)
            using (var stream = client.GetStream())
            {
                var request = new StringBuilder();
                var buffer = new byte[4096];
                int read;
                // Reads until the blank line that ends the request head. The request is never
                // parsed, so any path gets the same answer.
                while (!request.ToString().Contains("\r\n\r\n") && (read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    request.Append(Encoding.ASCII.GetString(buffer, 0, read));
                // Content-Length is 0 for the 404, and Connection: close tells the client that the
                // response ends when the connection does.
                var head = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {(_body is null ? "404 Not Found" : "200 OK")}\r\nContent-Length: {_body?.Length ?? 0}\r\n" +
                    "Content-Type: application/octet-stream\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(head, 0, head.Length);
                if (_body is not null) await stream.WriteAsync(_body, 0, _body.Length);
            }
        }
    }

    public void Dispose() => _listener.Stop();
}

public class RuntimeTests : IClassFixture<SignedInstallers>
{
    private readonly SignedInstallers _signed;
    public RuntimeTests(SignedInstallers signed) => _signed = signed;

    /// <summary>
    /// The run starts with no runtime folder, so Setup has to look for one and fetch it from url.
    /// </summary>
    private SetupRun NewRun(string url)
    {
        var run = new SetupRun(runtimeInstalled: false);
        run.Environment["FASTFOLDER_SETUP_RUNTIME_URL"] = url;
        SignedInstallers.Tool(run.StartInfo("certmgr", "-add", "-c", "Trust", _signed.Root));   // this run's HOME trusts the test root
        return run;
    }

    /// <summary>
    /// Where the tests expect the downloaded installer, in the run's TMPDIR; it must be gone after
    /// each run.
    /// </summary>
    private static string Downloaded(SetupRun run) => Path.Combine(run.Temp, "windowsdesktop-runtime-win-x64.exe");

    [Fact]
    public void An_installed_runtime_is_found_and_nothing_is_downloaded()
    {
        // With no file the server answers 404, so any download would fail; the log check below
        // also shows that none was tried.
        using var server = new FileServer(null);
        using var run = NewRun(server.Url);
        // The expected log names 10.0.0, so of these three Setup must report the newest, the
        // preview, rather than 8.0.11.
        foreach (var version in new[] { "7.0.20", "8.0.11", "10.0.0-preview.3.25216.7" })
            Directory.CreateDirectory(Path.Combine(run.RuntimeDir, version));

        Assert.Equal(0, run.Setup("/S", "/DIR=" + run.App));
        Assert.Contains("Runtime present: Microsoft.WindowsDesktop.App 10.0.0", run.Log);
        Assert.DoesNotContain("Downloading", run.Log);
    }

    [Fact]
    public void A_missing_runtime_is_downloaded_checked_and_installed()
    {
        // The Microsoft-signed copy, which Setup must accept, run and then delete.
        using var server = new FileServer(_signed.Microsoft);
        using var run = NewRun(server.Url);

        Assert.Equal(0, run.Setup("/S", "/DIR=" + run.App));
        Assert.Contains("Runtime installer exit code 0", run.Log);
        Assert.False(File.Exists(Downloaded(run)));
        // The installer that Setup ran created 8.0.0 under the run's working folder, where Setup
        // looks.
        Assert.True(Directory.Exists(Path.Combine(run.RuntimeDir, "8.0.0")));

        // A second run without /DIR finds the runtime that was just installed and reports it.
        Assert.Equal(0, run.Setup("/S"));
        Assert.Contains("Runtime present: Microsoft.WindowsDesktop.App 8.0.0", run.Log);
    }

    [Fact]
    public void A_download_not_signed_by_Microsoft_is_refused()
    {
        // Each file is paired with the reason Setup must log for refusing it: no signature, a
        // publisher other than Microsoft, or contents that no longer match the signed hash.
        foreach (var (file, why) in new[]
                 {
                     (_signed.Unsigned, "is not digitally signed"),
                     (_signed.OtherName, "not by Microsoft"),
                     (_signed.Changed, "does not match its contents"),
                 })
        {
            using var server = new FileServer(file);
            using var run = NewRun(server.Url);

            // A refusal ends the silent install with 3 before the installer runs; the download is
            // deleted and nothing is installed.
            Assert.Equal(3, run.Setup("/S", "/DIR=" + run.App));
            Assert.Contains(why, run.Log);
            Assert.DoesNotContain("Running ", run.Log);
            Assert.False(File.Exists(Downloaded(run)));
            Assert.False(Directory.Exists(run.App));
        }
    }

    [Fact]
    public void A_failed_download_ends_a_silent_install_with_3()
    {
        using var server = new FileServer(null);
        // A port that is bound and then released at once is most likely closed, which gives a
        // connection failure instead of a 404.
        var closedPort = new TcpListener(IPAddress.Loopback, 0);
        closedPort.Start();
        var unreachable = $"http://127.0.0.1:{((IPEndPoint)closedPort.LocalEndpoint).Port}/";
        closedPort.Stop();

        // A 404 and a failed connection must both end the same way: a logged failure, the question
        // answered no because nobody is there to ask, and exit code 3.
        foreach (var url in new[] { server.Url, unreachable })
        {
            using var run = NewRun(url);
            Assert.Equal(3, run.Setup("/S", "/DIR=" + run.App));
            Assert.Contains("Runtime download failed", run.Log);
            Assert.Contains("answered no automatically", run.Log);
        }
    }
}
