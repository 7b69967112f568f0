// Part of the start program: does the game's part: builds the small world and runs its per-frame work.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace Solstice.Host;

/// <summary>The small world the host builds, and the game's own per-frame work on it.</summary>
public sealed partial class GameHost
{
    private static readonly (string Name, string Music, bool Wet, bool Cold)[] Environments =
    {
        ("Clear", "meadows", false, false), ("Heath clear", "plains", false, false), ("Rain", "rain", true, false),
        ("Misty", "blackforest", false, false), ("Darklands_dark", "swamp", true, true), ("Snow", "mountain", true, true),
        ("SnowStorm", "mountain_storm", true, true), ("Twilight_Snow", "deepnorth", true, true),
        ("Twilight_SnowStorm", "deepnorth_storm", true, true),
    };

    private static readonly (Heightmap.Biome Biome, (string Name, float Weight)[] Pool)[] Biomes =
    {
        (Heightmap.Biome.Meadows, new[] { ("Clear", 1f), ("Rain", 0.5f), ("Misty", 0.5f) }),
        (Heightmap.Biome.BlackForest, new[] { ("Misty", 1f), ("Rain", 1f), ("Clear", 0.5f) }),
        (Heightmap.Biome.Swamp, new[] { ("Darklands_dark", 1f), ("Rain", 1f) }),
        (Heightmap.Biome.Mountain, new[] { ("Snow", 1f), ("SnowStorm", 0.5f) }),
        (Heightmap.Biome.Plains, new[] { ("Heath clear", 1f), ("Misty", 0.5f) }),
        (Heightmap.Biome.Mistlands, new[] { ("Clear", 1f) }),
        (Heightmap.Biome.DeepNorth, new[] { ("Twilight_Snow", 1f), ("Twilight_SnowStorm", 0.5f) }),
    };

    private readonly List<GameObject> built = new();

    private T Make<T>(string name) where T : Component => Keep(new GameObject(name)).AddComponent<T>();

    private GameObject Keep(GameObject node)
    {
        built.Add(node);
        return node;
    }

    /// <summary>Leaving the world destroys what the host built.</summary>
    private void DestroyWorld()
    {
        foreach (GameObject node in built) Object.Destroy(node);
        built.Clear();
        foreach (Material material in materials)
        {
            Object.Destroy(material.GetTexture(Id("_MainTex")));
            Object.Destroy(material);
        }
        materials.Clear();
        Player.m_localPlayer = null;
    }

    private void BuildWorld()
    {
        ZoneSystem.instance = Make<ZoneSystem>("_ZoneSystem");
        ZNet.instance = Make<ZNet>("_ZNet");
        LoadWorld(out long uid, out double time);
        ZNet.World = new World("Solstice", uid);
        ZNet.instance.m_isServer = !options.Client;
        ZNet.instance.m_netTime = time;
        string server = options.Server.ToLowerInvariant();
        CruciblePlugin.Session.Begin(!options.Client, server != "vanilla", server == "solstice" ? new[] { SolsticeGuid } : new string[0], options.Admin);
        Game.instance = Make<Game>("_Game");
        WorldGenerator.instance = new WorldGenerator();

        EnvMan env = EnvMan.instance = Make<EnvMan>("_EnvMan");
        foreach (var e in Environments)
            env.m_environments.Add(new EnvSetup { m_name = e.Name, m_ambientMusic = e.Music, m_isWet = e.Wet, m_isCold = e.Cold });
        foreach (var b in Biomes)
            env.m_biomes.Add(new BiomeEnvSetup
            {
                m_name = b.Biome.ToString(), m_biome = b.Biome,
                m_environments = b.Pool.Select(p => new EnvEntry { m_environment = p.Name, m_weight = p.Weight, m_env = env.GetEnv(p.Name) }).ToList(),
            });

        MusicMan music = MusicMan.instance = Make<MusicMan>("_MusicMan");
        foreach (var e in Environments) music.m_music.Add(Track(e.Music, true));
        music.m_music.Add(Track("mountain_night", false));
        music.m_music.Add(Track("combat", false));
        music.m_music.Add(Track("boss_bonemass", false));

        BuildHud();
        global::Console.instance = Make<global::Console>("_Console");
        MessageHud.instance = Make<MessageHud>("_MessageHud");
        ObjectDB.instance = Make<ObjectDB>("_ObjectDB");
        foreach (string name in new[] { "Rested", "Cold", "Freezing" })
        {
            StatusEffect effect = name == "Rested" ? ScriptableObject.CreateInstance<SE_Rested>() : ScriptableObject.CreateInstance<StatusEffect>();
            effect.name = effect.m_name = name;
            effect.m_icon = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = name + "Icon" }, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 32f);
            ObjectDB.instance.m_StatusEffects.Add(effect);
        }
        // The scene wakes last, as the game's does, once its managers are there.
        ZNetScene.instance = Make<ZNetScene>("_ZNetScene");

        var player = Keep(new GameObject("Player", typeof(ZNetView)));
        player.transform.position = new Vector3(0f, 30f, 0f);
        Player.m_localPlayer = player.AddComponent<Player>();
        BuildFarm();
        BuildLooks();
        BuildClothes();
        BuildHudParts((RectTransform)Hud.instance.m_rootObject.transform);
        Print("World " + ZNet.World.m_name + " (" + (options.Client ? "client of a " + server + " server" : "host") + "), world day " + env.GetCurrentDay() + ".");
    }

    /// <summary>
    /// Each track gets a blank clip made with new, which Unity's AudioClip does not allow. In
    /// Unity, clips come from AudioClip.Create or from loaded assets.
    /// </summary>
    private static MusicMan.NamedMusic Track(string name, bool ambient)
        => new() { m_name = name, m_ambientMusic = ambient, m_clips = new[] { new AudioClip { name = name } } };

    private void BuildHud()
    {
        Hud.m_userHidden = Minimap.m_open = InventoryGui.m_visible = Menu.m_visible = false;
        var hud = Keep(new GameObject("Hud"));
        var root = Keep(new GameObject("hudroot", typeof(RectTransform)));
        ((RectTransform)root.transform).sizeDelta = new Vector2(1920f, 1080f);
        root.transform.SetParent(hud.transform, false);
        var status = new GameObject("StatusEffects", typeof(RectTransform));
        status.transform.SetParent(root.transform, false);
        var hotbar = new GameObject("HotKeyBar", typeof(RectTransform), typeof(HotkeyBar));
        hotbar.transform.SetParent(root.transform, false);
        Hud component = hud.AddComponent<Hud>();
        component.m_rootObject = root;
        component.m_statusEffectListRoot = (RectTransform)status.transform;
        Minimap.instance = Make<Minimap>("_Minimap");
        Minimap.instance.m_mapImageSmall = Keep(new GameObject("small", typeof(RectTransform), typeof(RawImage))).GetComponent<RawImage>();
        Minimap.instance.m_mapImageLarge = Keep(new GameObject("large", typeof(RectTransform), typeof(RawImage))).GetComponent<RawImage>();
    }

    /// <summary>The game's own work in a frame: weather, music, the player's effects and food.</summary>
    private void GameUpdate(float seconds)
    {
        FarmUpdate(seconds);
        HudUpdate();
        Player player = Player.m_localPlayer;
        if (EnvMan.instance != null) EnvMan.instance.UpdateEnvironment(player != null ? player.GetCurrentBiome() : Heightmap.Biome.Meadows);
        if (MusicMan.instance != null) MusicMan.instance.UpdateMusic();
        if (player == null) return;
        player.GetSEMan().Update(seconds);
        player.UpdateFood(seconds, false);
    }
}
