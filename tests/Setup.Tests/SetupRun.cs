using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FastFolder.Setup.Tests;

/// <summary>A machine of its own for one test: a working folder (where Mono puts Program Files,
/// the Start Menu and the desktop), a registry, a HOME, a temp folder and a log. Setup.exe is
/// started in it as a user starts it.</summary>
sealed class SetupRun : IDisposable
{
    public static readonly string Bin = AppContext.BaseDirectory;
    public static readonly string SetupExe = Path.Combine(Bin, "Setup.exe");

    /// <summary>
    /// A fresh folder per run, deleted on Dispose. Failures while deleting are ignored.
    /// </summary>
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "ffsetup-" + Guid.NewGuid().ToString("N"));
    public string App => Path.Combine(Dir, "app");
    public string LogPath => Path.Combine(Dir, "setup.log");
    public string Home => Path.Combine(Dir, "home");
    public string Temp => Path.Combine(Dir, "tmp");
    public string RuntimeDir => Path.Combine(Dir, "dotnet", "shared", "Microsoft.WindowsDesktop.App");
    /// <summary>
    /// Mono keeps each registry key as a folder holding values.xml. These segment names are as Mono
    /// writes them.
    /// </summary>
    public string Registry => Path.Combine(Dir, "registry", "LocalMachine", "software", "microsoft",
                                           "windows", "currentversion", "uninstall");
    public Dictionary<string, string> Environment { get; } = new();

    public SetupRun(bool runtimeInstalled = true)
    {
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(Temp);
        if (runtimeInstalled) Directory.CreateDirectory(Path.Combine(RuntimeDir, "8.0.0"));
    }

    /// <summary>Runs Setup.exe with <paramref name="args"/> and /LOG=, and returns its exit code.</summary>
    public int Setup(params string[] args) => Start(SetupExe, args.Append("/LOG=" + LogPath).ToArray());

    public int Start(string exe, params string[] args)
    {
        using var p = Process.Start(StartInfo("mono", new[] { exe }.Concat(args).ToArray()))!;
        // After three minutes the test fails instead of hanging.
        Assert.True(p.WaitForExit(180_000), "Setup did not finish");
        return p.ExitCode;
    }

    public ProcessStartInfo StartInfo(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            WorkingDirectory = Dir,
        };
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
        start.EnvironmentVariables["HOME"] = Home;
        start.EnvironmentVariables["TMPDIR"] = Temp;
        // The stubs folder is searched first. ':' is the Unix separator.
        start.EnvironmentVariables["PATH"] = Path.Combine(Bin, "stubs") + ":" + System.Environment.GetEnvironmentVariable("PATH");
        // Added last, so a test's own entries override the defaults above.
        foreach (var pair in Environment) start.EnvironmentVariables[pair.Key] = pair.Value;
        return start;
    }

    public string Log => File.ReadAllText(LogPath);

    /// <summary>The values of an uninstall key as Mono's registry holds them; null when missing.</summary>
    public Dictionary<string, string>? Entry(string key = "fastfolder")
    {
        var file = Path.Combine(Registry, key, "values.xml");
        return File.Exists(file)
            ? XDocument.Load(file).Root!.Elements("value").ToDictionary(v => (string)v.Attribute("name")!, v => v.Value)
            : null;
    }

    public void Dispose()
    {
        try { Directory.Delete(Dir, recursive: true); } catch { }
    }
}
