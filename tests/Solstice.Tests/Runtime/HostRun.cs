using System;
using System.IO;
using Solstice.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solstice.Tests.Runtime;

/// <summary>Starts the host in-process, as the start program does, and captures what it prints.</summary>
public sealed class HostRun : IDisposable
{
    private readonly StringWriter output = new();
    private readonly TextWriter original = System.Console.Out;
    private bool stopped;

    // The frost bakes run on pool threads; enough of them are ready so a bake is not kept waiting.
    static HostRun() => System.Threading.ThreadPool.SetMinThreads(16, 16);

    public HostRun(string data = null, params string[] args)
    {
        Data = data ?? Path.Combine(Path.GetTempPath(), "solstice-host-" + Guid.NewGuid().ToString("N"));
        System.Console.SetOut(output);
        var all = new string[args.Length + 2];
        all[0] = "--data";
        all[1] = Data;
        args.CopyTo(all, 2);
        Host = new GameHost(HostOptions.Parse(all));
        Host.Start();
    }

    public string Data { get; }
    public GameHost Host { get; }
    public string Output => output.ToString();
    public string Config => Path.Combine(Data, "config");

    /// <summary>Runs the lines and returns what they printed.</summary>
    public string Run(params string[] lines)
    {
        int start = output.GetStringBuilder().Length;
        foreach (string line in lines) Host.Execute(line);
        return output.ToString().Substring(start);
    }

    public string Stop()
    {
        int start = output.GetStringBuilder().Length;
        stopped = true;
        try { Host.Stop(); }
        finally { System.Console.SetOut(original); }
        return output.ToString().Substring(start);
    }

    public void Dispose()
    {
        if (!stopped) Stop();
    }
}
