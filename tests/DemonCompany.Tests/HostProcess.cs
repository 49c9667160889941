using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace DemonCompany.Tests;

/// <summary>The plug-in as the example host loads it: one example host process with its game folder, driven line by line on stdin.</summary>
public sealed class HostProcess : IDisposable
{
    readonly Process _process;
    readonly BlockingCollection<string> _lines = [];
    readonly List<string> _seen = [];

    public string Game { get; }
    public string Config => Path.Combine(Game, "BepInEx", "config", "DemonCompany.Mod.cfg");

    /// <summary>Writes the plug-in's config (when given) and starts the example host on that game folder.</summary>
    public HostProcess(string game, string? config, params string[] args)
    {
        Game = game;
        Directory.CreateDirectory(Path.GetDirectoryName(Config)!);
        if (config != null) File.WriteAllText(Config, config);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { ExampleHost(), "--game", game }.Concat(args)) start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
        _process.BeginOutputReadLine(); _process.BeginErrorReadLine();
    }

    /// <summary>The built example host, beside this test assembly's configuration.</summary>
    public static string ExampleHost()
    {
        var dir = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        var configuration = dir.Parent!.Name;
        while (!File.Exists(Path.Combine(dir.FullName, "DemonCompany.slnx"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs", "ExampleHost", "bin", configuration, "net10.0", "ExampleHost.dll");
    }

    public HostProcess Send(params string[] lines) { foreach (var line in lines) _process.StandardInput.WriteLine(line); return this; }

    /// <summary>The first output line from now on matching the pattern (30 s at most), re-sending the poll lines every half second.</summary>
    public Match Expect(string pattern, params string[] poll)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        for (var next = DateTime.UtcNow; DateTime.UtcNow < deadline;)
        {
            if (poll.Length > 0 && DateTime.UtcNow >= next) { Send(poll); next = DateTime.UtcNow.AddSeconds(0.5); }
            if (!_lines.TryTake(out var line, 100)) continue;
            _seen.Add(line);
            if (Regex.Match(line, pattern) is { Success: true } match) return match;
        }
        Assert.Fail("No line matched " + pattern + ":\n" + string.Join("\n", _seen.TakeLast(80)));
        return null!;
    }

    /// <summary>Quits the host and returns all it printed so far.</summary>
    public string Quit()
    {
        Send("quit").Expect(@"^\[host\] quit");
        Assert.True(_process.WaitForExit(10_000));
        Assert.True(_process.ExitCode == 0, string.Join("\n", _seen));
        return string.Join("\n", _seen);
    }

    public void Dispose()
    {
        try { if (!_process.HasExited) _process.Kill(true); }
        catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
