// Stand-in for Microsoft's windowsdesktop-runtime-win-x64.exe. Given /install it puts the
// runtime's folder where Setup's Runtime.Find looks when the registry names no location:
// ProgramFiles\dotnet\shared\Microsoft.WindowsDesktop.App\8.0.0 (under Mono, "dotnet" in
// the working folder).
using System;
using System.IO;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        if (!args.Any(a => a.Equals("/install", StringComparison.OrdinalIgnoreCase)))
        {
            Console.Error.WriteLine("usage: windowsdesktop-runtime-win-x64.exe /install [/quiet] [/norestart]");
            return 1;
        }
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet");
        // Empty folder only; the real installer copies runtime files.
        Directory.CreateDirectory(Path.Combine(root, "shared", "Microsoft.WindowsDesktop.App", "8.0.0"));
        Console.WriteLine("Installed Microsoft.WindowsDesktop.App 8.0.0 in " + Path.GetFullPath(root));
        return 0;
    }
}
