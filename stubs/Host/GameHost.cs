// Part of the start program: does the loader's part (load, frames) and the game's for the core commands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;
using SolsticePlugin = ZalraRia.Solstice.Runtime.Plugin;

namespace Solstice.Host;

/// <summary>
/// Does the part of the loader and of the game around the plug-in: loads it as the loader does,
/// builds a small world, runs frames, and carries out the host's commands.
/// </summary>
public sealed partial class GameHost
{
    private const string SolsticeGuid = "com.cyribex.solstice";
    private readonly HostOptions options;
    private readonly GameObject loader = new GameObject("BepInEx_Manager");
    private readonly Dictionary<string, Func<string[], string>> commands = new(StringComparer.OrdinalIgnoreCase);

    public GameHost(HostOptions options)
    {
        this.options = options;
        AddCommands();
        AddWeatherCommands();
        AddFarmCommands();
        AddLookCommands();
        AddHudCommands();
    }

    public SolsticePlugin Solstice { get; private set; }
    public string ConfigFolder => Path.Combine(options.Data, "config");
    private string WorldFile => Path.Combine(options.Data, "world.txt");
    private string ServerFile => Path.Combine(options.Data, "server.txt");

    public void Start()
    {
        Directory.CreateDirectory(ConfigFolder);
        Paths.ConfigPath = ConfigFolder;
        Chainloader.PluginInfos.Clear();
        global::Console.m_commands.Clear();
        CyribexLog.Level = options.Trace ? LogSeverity.Trace : LogSeverity.Info;
        if (options.Crucible)
        {
            Load(typeof(CruciblePlugin));
            Load(typeof(CrucibleUiPlugin));
        }
        Chainloader.PluginInfos["com.jotunn.jotunn"] = new PluginInfo(new BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.30.2"), null);
        foreach (string guid in options.Plugins)
            Chainloader.PluginInfos[guid] = new PluginInfo(new BepInPlugin(guid, guid.Substring(guid.LastIndexOf('.') + 1), "1.0.0"), null);
        Solstice = (SolsticePlugin)Load(typeof(SolsticePlugin));
        Print("Installed plug-ins: " + string.Join(", ", Chainloader.PluginInfos.Keys));
        // Start runs once every plug-in is awake.
        foreach (PluginInfo info in Chainloader.PluginInfos.Values.Where(p => p.Instance != null).ToList()) Call(info.Instance, "Start");
        BuildWorld();
        Frame(0.1f);
    }

    private BaseUnityPlugin Load(Type type)
    {
        var plugin = (BaseUnityPlugin)loader.AddComponent(type);
        Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
        return plugin;
    }

    private static void Call(object target, string method)
        => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(target, null);

    /// <summary>One frame: game time moves on, the game updates its objects, then the plug-in's Update and LateUpdate run.</summary>
    public void Frame(float seconds)
    {
        // A moment of real time per frame, as a game frame has, so background work can finish.
        System.Threading.Thread.Sleep(2);
        Time.Advance(seconds);
        if (ZNet.instance != null) ZNet.instance.m_netTime += seconds;
        GameUpdate(seconds);
        MonoBehaviour.RunInvokes();
        // Each plug-in's LateUpdate runs right after its own Update, whereas Unity runs every
        // behaviour's Update in a frame before any LateUpdate.
        foreach (PluginInfo info in Chainloader.PluginInfos.Values.Where(p => p.Instance != null).ToList())
        {
            Call(info.Instance, "Update");
            Call(info.Instance, "LateUpdate");
        }
    }

    /// <summary>Runs one line: a game console command, or one of the host's own. False ends the run.</summary>
    public bool Execute(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        if (words[0] is "quit" or "exit") return false;
        try
        {
            if (global::Console.instance != null && global::Console.instance.TryRunCommand(line)) return true;
            if (commands.TryGetValue(words[0], out var command)) { Print(command(words.Skip(1).ToArray())); return true; }
            Print("Unknown command " + words[0] + ". Type help for the list.");
        }
        catch (Exception error)
        {
            Print("Command failed: " + error.GetType().Name + ": " + error.Message);
        }
        return true;
    }

    public void Stop()
    {
        if (!options.Client && ZNet.instance != null) SaveWorld();
        foreach (PluginInfo info in Chainloader.PluginInfos.Values.Where(p => p.Instance != null).ToList()) Call(info.Instance, "OnDestroy");
        DestroyWorld();
        UnityEngine.Object.Destroy(loader);
        Print("Stopped.");
    }

    private static void Print(string text)
    {
        if (!string.IsNullOrEmpty(text)) System.Console.Out.WriteLine(text);
    }

    private void SaveWorld()
    {
        var lines = new List<string> { "uid\t" + ZNet.World.m_uid, "time\t" + ZNet.instance.m_netTime.ToString(CultureInfo.InvariantCulture) };
        lines.AddRange(ZoneSystem.instance.m_globalKeys.Select(k => "key\t" + k.Key + "\t" + k.Value));
        File.WriteAllLines(WorldFile, lines);
        if (SolsticePlugin.Settings != null)
            File.WriteAllLines(ServerFile, CyribexConfig.ServerSnapshot(SolsticeGuid, SolsticePlugin.Settings.File).Select(v => v.Key + "\t" + v.Value));
        Print("World saved to " + WorldFile + ".");
    }

    private void LoadWorld(out long uid, out double time)
    {
        uid = 20261214L;
        time = 1200.0 + 60.0;
        if (!File.Exists(WorldFile)) return;
        foreach (string[] parts in File.ReadAllLines(WorldFile).Select(l => l.Split('\t')))
        {
            if (parts[0] == "uid") uid = long.Parse(parts[1], CultureInfo.InvariantCulture);
            else if (parts[0] == "time") time = double.Parse(parts[1], CultureInfo.InvariantCulture);
            else if (parts[0] == "key" && parts.Length == 3) ZoneSystem.instance.SetGlobalKey(parts[1], parts[2]);
        }
        if (options.Client && File.Exists(ServerFile))
            foreach (string[] parts in File.ReadAllLines(ServerFile).Select(l => l.Split('\t')).Where(p => p.Length == 2))
                CruciblePlugin.Session.ServerValues[parts[0]] = parts[1];
    }

    private ConfigEntryBase Entry(string id)
        => Solstice.Config.Entries.FirstOrDefault(e => string.Equals(e.Definition.ToString(), id, StringComparison.OrdinalIgnoreCase))
           ?? throw new ArgumentException("No setting " + id + ".");

    private void AddCommands()
    {
        commands["help"] = _ => "Commands: " + string.Join(", ", commands.Keys.OrderBy(k => k)) + "; and the game console's: " + string.Join(", ", global::Console.m_commands.Keys);
        commands["wait"] = a =>
        {
            float seconds = a.Length > 0 ? float.Parse(a[0], CultureInfo.InvariantCulture) : 1f;
            for (float done = 0f; done < seconds; done += 1f) Frame(Math.Min(1f, seconds - done));
            return "Time " + Clock();
        };
        commands["skip"] = a =>
        {
            int days = a.Length > 0 ? int.Parse(a[0], CultureInfo.InvariantCulture) : 1;
            for (int i = 0; i < days; i++) { ZNet.instance.m_netTime += EnvMan.instance.m_dayLengthSec; Frame(1f); }
            return "Time " + Clock();
        };
        commands["time"] = _ => "Time " + Clock();
        commands["set"] = a =>
        {
            string[] parts = string.Join(" ", a).Split('=', 2);
            ConfigEntryBase entry = Entry(parts[0].Trim());
            entry.SetSerializedValue(parts.Length > 1 ? parts[1].Trim() : "");
            Frame(0.1f);
            return entry.Definition + " = " + entry.GetSerializedValue();
        };
        commands["get"] = a => { ConfigEntryBase entry = Entry(string.Join(" ", a)); return entry.Definition + " = " + entry.GetSerializedValue(); };
        commands["cfg"] = a =>
        {
            string pattern = string.Join(" ", a);
            return string.Join("\n", File.ReadAllLines(Solstice.Config.ConfigFilePath).Where(l => !l.StartsWith("#") && l.Contains(pattern, StringComparison.OrdinalIgnoreCase)));
        };
        commands["keys"] = _ => string.Join("\n", ZoneSystem.instance.m_globalKeys.Select(k => k.Key + " = " + k.Value));
        commands["disconnect"] = _ =>
        {
            UnityEngine.Object.Destroy(ZNet.instance.gameObject);
            return "The network session is gone; the rest of the world stays.";
        };
        commands["cap"] = a => Capability(a.Length > 0 ? a[0] : "");
    }

    private static string Clock()
    {
        if (ZNet.instance == null) return "unknown: no network session";
        double now = ZNet.instance.GetTimeSeconds();
        return now.ToString("0", CultureInfo.InvariantCulture) + " s, world day " + EnvMan.instance.GetCurrentDay();
    }

    /// <summary>Resolves a capability through Crucible as another mod does, calls it and prints the value.</summary>
    private static string Capability(string id)
    {
        if (CruciblePlugin.Services == null) return "Crucible is not loaded.";
        Capability found = CruciblePlugin.Services.Capabilities.All.FirstOrDefault(c => c.Id == id);
        if (found == null) return "No capability " + id + ". Registered: " + string.Join(", ", CruciblePlugin.Services.Capabilities.All.Select(c => c.Id));
        object value = found.Provider.DynamicInvoke();
        return id + " = " + (value is IEnumerable list and not string ? string.Join("\n", list.Cast<object>()) : value);
    }
}
