// Part of the start program: does the game's and the player's part for the farm and player commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Solstice.Host;

/// <summary>The host's crops, plants, hive, fires and pieces, the places they can be moved to, and the player's needs.</summary>
public sealed partial class GameHost
{
    private static readonly Dictionary<string, Vector3> Places = new(StringComparer.OrdinalIgnoreCase)
    {
        ["open"] = new Vector3(10f, 30f, 0f),
        ["interior"] = new Vector3(10f, 5000f, 0f),
        ["shield"] = new Vector3(200f, 30f, 0f),
        ["heat"] = new Vector3(300f, 30f, 0f),
        ["mountain"] = new Vector3(400f, 80f, 0f),
        ["ashlands"] = new Vector3(500f, 30f, 0f),
        ["deepnorth"] = new Vector3(600f, 30f, 0f),
    };

    private readonly Dictionary<string, Component> farm = new(StringComparer.OrdinalIgnoreCase);

    private GameObject Prefab(string name)
    {
        GameObject prefab = Keep(new GameObject(name, typeof(ItemDrop)));
        ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab;
    }

    private T Piece<T>(string key, string name, params Type[] more) where T : Component
    {
        var node = Keep(new GameObject(name, new[] { typeof(ZNetView) }.Concat(more).ToArray()));
        // Each piece keeps the same object id in every run of the world.
        node.GetComponent<ZNetView>().m_zdo.m_uid = new ZDOID(1L, (uint)farm.Count + 1u);
        node.transform.position = Places["open"];
        T component = node.AddComponent<T>();
        farm[key] = component;
        return component;
    }

    private void BuildFarm()
    {
        WorldGenerator world = WorldGenerator.instance;
        world.m_zones.Add(new WorldGenerator.Zone { m_center = Places["mountain"], m_radius = 20f, m_biome = Heightmap.Biome.Mountain, m_height = 0.6f });
        world.m_zones.Add(new WorldGenerator.Zone { m_center = Places["ashlands"], m_radius = 20f, m_biome = Heightmap.Biome.AshLands, m_height = 0.1f });
        world.m_zones.Add(new WorldGenerator.Zone { m_center = Places["deepnorth"], m_radius = 20f, m_biome = Heightmap.Biome.DeepNorth, m_height = 0.1f });
        Keep(new GameObject("ShieldGenerator")).transform.position = Places["shield"];
        built[built.Count - 1].AddComponent<ShieldGenerator>();
        Keep(new GameObject("fire_pit")).transform.position = Places["heat"];
        built[built.Count - 1].AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;

        GameObject turnip = Prefab("Turnip"), seeds = Prefab("TurnipSeeds"), barley = Prefab("Barley");
        Pickable crop = Piece<Pickable>("crop", "Pickable_Turnip");
        crop.m_itemPrefab = turnip;
        crop.m_amount = 2;
        crop.m_extraDrops.m_drops.Add(new DropTable.DropData { m_item = seeds, m_stack = 1 });
        Piece<Pickable>("hardy", "Pickable_Barley").m_itemPrefab = barley;
        Piece<Plant>("plant", "sapling_turnip").m_grownPrefabs = new[] { crop.gameObject };
        Piece<Beehive>("beehive", "piece_beehive");
        Piece<Fireplace>("fireplace", "fire_pit_wood");
        Piece<SapCollector>("sap", "piece_sapcollector");
        Piece<CookingStation>("cooking", "piece_cookingstation");
        Piece<WearNTear>("wall", "wood_wall");
    }

    /// <summary>The game's own work on the farm in a frame.</summary>
    private void FarmUpdate(float seconds)
    {
        // Every piece runs its check once per host frame, while the game runs these checks on each
        // piece's own repeating timer.
        foreach (Component piece in farm.Values)
        {
            switch (piece)
            {
                case Pickable pickable: pickable.UpdateRespawn(); break;
                case Plant plant: plant.SUpdate(); break;
                case Beehive hive: hive.UpdateBees(); break;
                case Fireplace fire: fire.UpdateFireplace(); break;
                case SapCollector sap: sap.UpdateTick(); break;
                case CookingStation cooking: cooking.UpdateFuel(seconds); break;
                case WearNTear wall: wall.UpdateWear(seconds); break;
            }
        }
    }

    private static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private string Describe(string key, Component piece) => key + " at " + Place(piece.transform.position) + ": " + piece switch
    {
        Pickable p => (p.m_picked ? "picked" : "ripe") + ", freeze " + p.m_nview.GetZDO().GetLong("solstice_freeze_remaining".GetStableHashCode()) + ", dropped [" + string.Join(", ", p.m_dropped) + "]; hover: " + p.GetHoverText().Replace("\n", " | "),
        Plant p => p.m_status + ", age " + Number(p.TimeSincePlanted()) + " s, " + (p.m_grown ? "grown" : "growing") + "; hover: " + p.GetHoverText().Replace("\n", " | "),
        Beehive h => "honey " + Number(h.m_honey) + "; hover: " + h.GetHoverText().Replace("\n", " | "),
        Fireplace f => "fuel " + Number(f.m_fuel),
        SapCollector s => "sap " + Number(s.m_sap),
        CookingStation c => "fuel " + Number(c.m_fuel),
        WearNTear w => "health " + Number(w.m_health),
        _ => "",
    };

    private static string Place(Vector3 position) => Places.FirstOrDefault(p => p.Value == position).Key ?? position.ToString();

    private void AddFarmCommands()
    {
        commands["farm"] = a => string.Join("\n", farm.Where(p => a.Length == 0 || a.Contains(p.Key, StringComparer.OrdinalIgnoreCase)).Select(p => Describe(p.Key, p.Value)));
        commands["place"] = a =>
        {
            Vector3 at = Places[a[1]];
            if (a[0] == "player") Player.m_localPlayer.transform.position = at;
            else farm[a[0]].transform.position = at;
            return a[0] + " is now at " + a[1] + ".";
        };
        commands["pick"] = a => { ((Pickable)farm[a.Length > 0 ? a[0] : "crop"]).Interact(); return Describe(a.Length > 0 ? a[0] : "crop", farm[a.Length > 0 ? a[0] : "crop"]); };
        commands["shelter"] = a => { Player.m_localPlayer.m_underRoof = a.Length > 0 && a[0] == "on"; return "Player sheltered: " + Player.m_localPlayer.InShelter(); };
        commands["eat"] = a => Eat(string.Join(" ", a));
        commands["stamina"] = a =>
        {
            Player player = Player.m_localPlayer;
            float before = player.m_stamina;
            player.UseStamina(float.Parse(a[0], CultureInfo.InvariantCulture));
            return "Stamina used " + Number(before - player.m_stamina) + ", left " + Number(player.m_stamina) + ".";
        };
        commands["rest"] = _ =>
        {
            var rested = (SE_Rested)Player.m_localPlayer.GetSEMan().AddStatusEffect(ObjectDB.instance.GetStatusEffect("Rested".GetStableHashCode()));
            rested.UpdateTTL();
            return "Rested for " + Number(rested.m_ttl) + " s.";
        };
        commands["skill"] = a =>
        {
            var skill = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), a[0], true);
            Skills skills = Player.m_localPlayer.m_skills;
            float before = skills.GetBaseLevel(skill);
            skills.RaiseSkill(skill);
            return skill + " raised by " + Number(skills.GetBaseLevel(skill) - before) + ", level " + Number(skills.GetSkillLevel(skill)) + ".";
        };
        commands["player"] = _ => Needs();
    }

    private string Eat(string food)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(food) ?? Prefab(food);
        var item = new ItemDrop.ItemData { m_dropPrefab = prefab, m_shared = { m_name = food } };
        // Adds the food straight to the list with no limit on its count and no check for a food
        // already eaten, unlike the game's eating, which caps the food slots and refuses a food
        // that is still active.
        Player.m_localPlayer.m_foods.Add(new Player.Food { m_item = item, m_time = 600f });
        return "Ate " + food + ".";
    }

    private static string Needs()
    {
        Player player = Player.m_localPlayer;
        EnvMan env = EnvMan.instance;
        return "Player at " + Place(player.transform.position) + " (" + player.GetCurrentBiome() + (player.InInterior() ? ", indoors" : "") + (player.InShelter() ? ", sheltered" : "")
            + "): stamina " + Number(player.m_stamina)
            + ", foods [" + string.Join(", ", player.m_foods.Select(f => f.m_item.m_shared.m_name + " " + Number(f.m_time))) + "]"
            + ", wind " + Number(env.GetWindIntensity()) + " force " + Number(env.GetWindForce().x)
            + ", effects [" + string.Join(", ", player.GetSEMan().GetStatusEffects().Select(e => e.name + (e.m_ttl > 0 ? " " + Number(e.m_ttl - e.m_time) + " s" : ""))) + "]";
    }
}
