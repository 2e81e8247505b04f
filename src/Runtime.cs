using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace FastFolder.Setup;

/// <summary>The one prerequisite FastFolder cannot carry itself: the .NET Desktop Runtime
/// the app targets. It is downloaded from Microsoft only when it is missing.</summary>
static class Runtime
{
    /// <summary>The floor the app targets. Anything 8.x or later will do, and the runtime
    /// rolls forward, so this is a minimum and not an exact match.</summary>
    public const int MinimumMajor = 8;

    /// <summary>Microsoft's own download redirector, resolving to the current x64 patch.</summary>
    public const string DownloadUrl =
        "https://aka.ms/dotnet/8.0/windowsdesktop-runtime-win-x64.exe";

    public const string DisplayName = ".NET Desktop Runtime 8";

    /// <summary>Lets a test force the missing-prerequisite path against a runtime that is
    /// installed. Reads only an environment variable, so it does nothing in a normal run.</summary>
    private static bool ForceMissing =>
        Environment.GetEnvironmentVariable("FASTFOLDER_SETUP_TEST_NORUNTIME") == "1";

    /// <summary>The download address, which an environment variable can override. Whatever
    /// is downloaded must still be signed by Microsoft.</summary>
    private static string EffectiveUrl =>
        Environment.GetEnvironmentVariable("FASTFOLDER_SETUP_RUNTIME_URL") ?? DownloadUrl;

    /// <summary>Looks for <c>Microsoft.WindowsDesktop.App</c> 8.x or later under the x64
    /// dotnet root.</summary>
    public static Version? Find()
    {
        if (ForceMissing) return null;

        // The registry's record of the x64 dotnet root comes first; without it, the usual folder
        // under Program Files.
        var root = InstallLocationFromRegistry()
                   ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet");
        var shared = Path.Combine(root, "shared", "Microsoft.WindowsDesktop.App");
        if (!Directory.Exists(shared)) return null;

        Version? best = null;
        foreach (var dir in Directory.EnumerateDirectories(shared))
        {
            var name = Path.GetFileName(dir);
            // Prereleases are directories like 10.0.0-preview.3.25216.7.
            var dash = name.IndexOf('-');
            // Only the numeric part is parsed, so a prerelease counts as its release number and
            // can be chosen.
            if (dash > 0) name = name.Substring(0, dash);

            // Version compares part by part as numbers, so 8.0.11 beats 8.0.4 where a string
            // compare would not. Folders that do not parse are skipped.
            if (Version.TryParse(name, out var v) && v.Major >= MinimumMajor && (best is null || v > best))
                best = v;
        }
        // Null when no folder qualifies, which sends setup down the download path.
        return best;
    }

    private static string? InstallLocationFromRegistry()
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key  = hive.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64");
            var value = key?.GetValue("InstallLocation") as string;
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch { return null; }
    }

    /// <summary>Downloads the installer to a temp file, reporting progress.
    ///
    /// Refuses anything that is not signed by Microsoft. The connection is HTTPS; the
    /// signature defends against what HTTPS cannot see: a wrong mirror, a host rewrite, or
    /// TLS interception by an antivirus or proxy that has replaced the certificate.</summary>
    public static async Task<string> DownloadAsync(IProgress<double> progress, CancellationToken ct)
    {
        // .NET Framework does not always negotiate TLS 1.2 by default, and aka.ms is an
        // https redirect; without this the request can fail with no usable message.
        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

        // A fixed name in the temp folder; FileMode.Create overwrites whatever an earlier run left
        // there.
        var path = Path.Combine(Path.GetTempPath(), "windowsdesktop-runtime-win-x64.exe");
        Log.Write("Downloading " + EffectiveUrl);

        // ResponseHeadersRead returns once the headers arrive, so the body can be read in chunks
        // and progress reported.
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
        using (var response = await http.GetAsync(EffectiveUrl, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();

            // Null or zero when the server sends no length; progress is then not reported at all.
            var total = response.Content.Headers.ContentLength;
            using var src = await response.Content.ReadAsStreamAsync();
            using var dst = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);

            var buffer = new byte[81920];
            long copied = 0;
            int read;
            while ((read = await src.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
            {
                await dst.WriteAsync(buffer, 0, read, ct);
                copied += read;
                // Percent of bytes received: 30,000,000 of 60,000,000 reports 50.
                if (total is > 0) progress?.Report(copied * 100.0 / total.Value);
            }
        }

        Log.Write($"Downloaded {new FileInfo(path).Length:N0} bytes to {path}");

        // Checked after the file is closed and before the path is handed back; a rejected file is
        // deleted and the reason becomes the exception message EnsureRuntimeAsync shows.
        var problem = VerifyMicrosoftSignature(path);
        if (problem is not null)
        {
            try { File.Delete(path); } catch { }
            throw new InvalidOperationException(problem);
        }
        return path;
    }

    /// <summary>Null when the file is signed by Microsoft and the signature chains to a
    /// certificate the machine trusts; otherwise an explanation safe to show to a user.
    ///
    /// No revocation check: that needs a working connection to the certificate authorities,
    /// and the download host has already been authenticated by TLS.</summary>
    private static string? VerifyMicrosoftSignature(string path)
    {
        try
        {
            // CreateFromSignedFile throws CryptographicException for a file with no Authenticode
            // signature, which the catch reports as unsigned.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));

            // "Microsoft Corporation", not only a trusted chain: a modified file could still
            // chain to a trusted CA while signing as someone else.
            if (cert.Subject.IndexOf("Microsoft Corporation", StringComparison.OrdinalIgnoreCase) < 0)
                return "The downloaded runtime installer is signed by \"" + cert.Subject +
                       "\", not by Microsoft, so it was not run.";

            // The certificate alone says nothing about the file's contents; Authenticode
            // checks that the signed hash matches what was downloaded.
            if (!AuthenticodeMatches(path))
                return "The signature on the downloaded runtime installer does not match its contents, so it was not run.";

            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // Build fails when the chain does not end in a root the machine trusts.
            if (!chain.Build(cert))
                return "The signature on the downloaded runtime installer is not trusted, so it was not run.";

            return null;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return "The downloaded runtime installer is not digitally signed, so it was not run.";
        }
    }

    /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2.</summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, IntPtr data);

    /// <summary>True when WinVerifyTrust accepts the file's Authenticode signature, hash
    /// included. No UI and no revocation check.</summary>
    private static bool AuthenticodeMatches(string path)
    {
        // Pointer size decides the struct layouts: 8 in a 64-bit process, 4 in a 32-bit one.
        var p = IntPtr.Size;
        // A DWORD and three pointers; padding after the DWORD makes it 32 bytes on 64-bit and 16
        // on 32-bit, four pointers either way. The path sits at offset p.
        var fileInfoSize = 4 * p;                 // WINTRUST_FILE_INFO
        var dataSize = p == 8 ? 88 : 52;          // WINTRUST_DATA
        var filePath = Marshal.StringToHGlobalUni(path);
        var fileInfo = Marshal.AllocHGlobal(fileInfoSize);
        var data = Marshal.AllocHGlobal(dataSize);
        try
        {
            // AllocHGlobal leaves memory as it finds it; every field not written below must be
            // zero, including dwStateAction, whose zero asks for a one-shot check with no state to
            // release afterwards.
            for (var i = 0; i < fileInfoSize; i++) Marshal.WriteByte(fileInfo, i, 0);
            for (var i = 0; i < dataSize; i++) Marshal.WriteByte(data, i, 0);

            Marshal.WriteInt32(fileInfo, 0, fileInfoSize);
            Marshal.WriteIntPtr(fileInfo, p, filePath);

            // cbStruct, then two pointers, so the three DWORDs start at 3p: 24, 28, 32 on 64-bit
            // and 12, 16, 20 on 32-bit.
            Marshal.WriteInt32(data, 0, dataSize);
            Marshal.WriteInt32(data, 3 * p, 2);                   // dwUIChoice = WTD_UI_NONE
            Marshal.WriteInt32(data, 3 * p + 4, 0);               // fdwRevocationChecks = WTD_REVOKE_NONE
            Marshal.WriteInt32(data, 3 * p + 8, 1);               // dwUnionChoice = WTD_CHOICE_FILE
            // The union pointer follows the DWORDs: 36 padded to 40 on 64-bit, 24 on 32-bit.
            Marshal.WriteIntPtr(data, p == 8 ? 40 : 24, fileInfo); // pFile

            // Zero means signature and hash check out; any other value, unsigned included, is a
            // no.
            return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, data) == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(data);
            Marshal.FreeHGlobal(fileInfo);
            Marshal.FreeHGlobal(filePath);
        }
    }

    /// <summary>Runs the .NET Desktop Runtime 8 installer quietly.</summary>
    public static bool Install(string installerPath)
    {
        Log.Write($"Running {installerPath} /install /quiet /norestart");
        var start = new ProcessStartInfo(installerPath, "/install /quiet /norestart")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // No timeout: setup waits as long as the runtime installer takes.
        using var p = Process.Start(start)!;
        p.WaitForExit();

        Log.Write($"Runtime installer exit code {p.ExitCode}");
        // 1638 = newer version already present; 3010 = succeeded, restart required.
        return p.ExitCode is 0 or 1638 or 3010;
    }
}
