// Part of the start program: does the game's part for the weather, environment and music commands.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace Solstice.Host;

/// <summary>The host's weather and music commands, and another mod's weather events.</summary>
public sealed partial class GameHost
{
    private ProductRegistration weatherMod;
    private Tuple<int, int, float, int, bool, int> weatherEvent = Tuple.Create(1, 0, 0f, 0, false, 1);

    private void AddWeatherCommands()
    {
        commands["pool"] = a =>
        {
            var biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), a.Length > 0 ? a[0] : "Meadows", true);
            return biome + ": " + string.Join(", ", EnvMan.instance.GetAvailableEnvironments(new BiomeSector(biome))
                .Select(e => e.m_environment + " " + e.m_weight.ToString("0.##", CultureInfo.InvariantCulture)));
        };
        commands["envs"] = _ => string.Join("\n", EnvMan.instance.m_environments.Select(e =>
            e.m_name + ": night fog " + e.m_fogColorNight + ", night sun " + e.m_sunColorNight + ", day sun " + e.m_sunColorDay
            + ", light " + e.m_lightIntensityDay.ToString("0.00", CultureInfo.InvariantCulture) + (e.m_isWet ? ", wet" : "") + (e.m_isCold ? ", cold" : "")));
        commands["env"] = _ => Weather();
        // As the game's debug command: a named environment, or off to clear it.
        commands["force"] = a =>
        {
            EnvMan.instance.m_debugEnv = a.Length == 0 || a[0] == "off" ? "" : string.Join(" ", a);
            Frame(1f);
            return Weather();
        };
        commands["event"] = a => WeatherEvent(a.Length > 0 ? a[0] : "off");
        commands["music"] = _ =>
        {
            MusicMan music = MusicMan.instance;
            return "ambient " + EnvMan.instance.GetAmbientMusic() + ", chosen " + (music.GetEnvironmentMusic()?.m_name ?? "none")
                + ", playing " + (music.GetCurrentMusic() ?? "nothing");
        };
    }

    private static string Weather()
    {
        EnvMan env = EnvMan.instance;
        return "environment " + (env.m_currentEnv?.m_name ?? "none") + ", period " + env.m_environmentPeriod
            + (string.IsNullOrEmpty(env.m_debugEnv) ? "" : ", forced " + env.m_debugEnv)
            + ", biome " + (Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentBiome().ToString() : "none");
    }

    /// <summary>Another mod's weather event, offered under its own capability id: running or off, and whether it reaches the player.</summary>
    private string WeatherEvent(string state)
    {
        if (CruciblePlugin.Services == null) return "Crucible is not loaded.";
        if (weatherMod == null)
        {
            weatherMod = CruciblePlugin.Services.Register(new ProductMetadata("host.weather.events", "Weather events", new Version(1, 0), new Version(1, 0), new Version(1, 0), MultiplayerPolicy.RequiredOnBothSides, "Host"));
            weatherMod.AddCapability<Func<Tuple<int, int, float, int, bool, int>>>("meadworks.weather.events", new Version(1, 0), () => weatherEvent);
        }
        bool running = state is "running" or "local";
        weatherEvent = Tuple.Create(1, running ? 1 : 0, running ? 600f : 0f, 7, state == "local", weatherEvent.Item6 + 1);
        return "Weather event " + (running ? "running" + (state == "local" ? " over the player" : " elsewhere") : "off") + ".";
    }
}
