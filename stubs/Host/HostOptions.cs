// Part of the start program: the options that say what the loader installs and what the game joins.
using System;
using System.Collections.Generic;

namespace Solstice.Host;

/// <summary>The start program's options.</summary>
public sealed class HostOptions
{
    /// <summary>Folder for the config folder and the saved world.</summary>
    public string Data { get; set; } = "data";
    /// <summary>Join the saved world as a client instead of hosting it.</summary>
    public bool Client { get; set; }
    /// <summary>What the server runs, for a client: solstice, crucible or vanilla.</summary>
    public string Server { get; set; } = "solstice";
    public bool Admin { get; set; }
    /// <summary>False leaves Crucible out, as a missing dependency.</summary>
    public bool Crucible { get; set; } = true;
    public bool Trace { get; set; }
    /// <summary>Other installed plug-ins, by GUID.</summary>
    public List<string> Plugins { get; } = new();

    public static HostOptions Parse(string[] args)
    {
        var options = new HostOptions();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--data": options.Data = args[++i]; break;
                case "--client": options.Client = true; break;
                case "--server": options.Server = args[++i]; break;
                case "--admin": options.Admin = true; break;
                case "--no-crucible": options.Crucible = false; break;
                case "--trace": options.Trace = true; break;
                case "--plugin": options.Plugins.Add(args[++i]); break;
                default: throw new ArgumentException("Unknown option " + args[i]);
            }
        }
        return options;
    }
}
