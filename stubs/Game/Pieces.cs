// Stand-in for the game's crops, plants and building pieces (global namespace, as in the game).
// Their update methods do the game's plain work: plants age, honey and sap build, fuel burns,
// rain wears unroofed pieces, picked crops respawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

internal static class GameClock
{
    public static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
}

public sealed class DropTable
{
    public sealed class DropData
    {
        public GameObject m_item;
        public int m_stack = 1;
    }

    public List<DropData> m_drops = new List<DropData>();

    public bool IsEmpty() => m_drops.Count == 0;

    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var items = new List<ItemDrop.ItemData>();
        foreach (DropData drop in m_drops) items.Add(new ItemDrop.ItemData { m_dropPrefab = drop.m_item, m_stack = drop.m_stack });
        return items;
    }
}

public sealed class Pickable : MonoBehaviour
{
    public ZNetView m_nview;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public bool m_picked;
    public float m_respawnTimeMinutes = 1f;
    public DropTable m_extraDrops = new DropTable();
    /// <summary>What the crop dropped, item name and count, in order.</summary>
    public List<string> m_dropped = new List<string>();
    private double pickedAt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview?.Register<bool>("RPC_SetPicked", RPC_SetPicked);
    }

    public bool CanBePicked() => !m_picked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetPicked(long sender, bool picked)
    {
        m_picked = picked;
        if (picked) pickedAt = GameClock.Now;
    }

    /// <summary>A picked crop grows back once its respawn time has passed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRespawn()
    {
        if (!m_picked || !m_nview.IsOwner()) return;
        if (GameClock.Now - pickedAt >= m_respawnTimeMinutes * 60.0) RPC_SetPicked(0L, false);
    }

    /// <summary>The player's pick: the crop drops its harvest and is marked picked.</summary>
    public void Interact()
    {
        // Drops m_amount single items with no ScaleDrops, m_dontScale or m_minAmountScaled, and
        // never drops m_extraDrops, while the game's pick scales the amount and also drops the
        // extra drop table.
        if (m_picked) return;
        for (int i = 0; i < m_amount; i++) Drop(m_itemPrefab, i, 1);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
    }

    public void Drop(GameObject prefab, int offset, int stack)
    {
        var item = new GameObject(prefab.name + "(Clone)", typeof(ItemDrop));
        item.transform.position = transform.position + new Vector3(0f, 0.5f + offset * 0.1f, 0f);
        item.GetComponent<ItemDrop>().m_itemData.m_stack = stack;
        m_dropped.Add(prefab.name + " x" + stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_picked ? name : name + "\n[E] Pick";
}

public sealed class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, TooHot, TooCold }

    private static readonly int PlantTime = "plantTime".GetStableHashCode();
    public ZNetView m_nview;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public Status m_status;
    public bool m_tolerateCold;
    public float m_growTime = 3000f;
    public bool m_grown;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO().GetLong(PlantTime, -1L) < 0L) m_nview.GetZDO().Set(PlantTime, (long)GameClock.Now);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public double TimeSincePlanted() => GameClock.Now - m_nview.GetZDO().GetLong(PlantTime, 0L);

    /// <summary>
    /// Always sets Healthy and ignores its argument, while the game's check can also report no sun,
    /// not enough space, wrong biome, too hot or too cold.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealth(double timeSincePlanted) => m_status = Status.Healthy;

    /// <summary>The plant's own check: health first, then it grows once old enough.</summary>
    public void SUpdate()
    {
        double age = TimeSincePlanted();
        UpdateHealth(age);
        // Only marks the plant grown, while the game replaces a grown plant with one of its grown
        // prefabs.
        if (m_status == Status.Healthy && age >= m_growTime) m_grown = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => name + " (" + m_status + (m_grown ? ", grown" : ", growing") + ")";
}

/// <summary>A span counter that stamps the game time at each read.</summary>
internal sealed class Span
{
    private double last = double.NaN;
    public double Next()
    {
        double now = GameClock.Now;
        double span = double.IsNaN(last) ? 0d : now - last;
        last = now;
        return span;
    }
}

public sealed class Beehive : MonoBehaviour
{
    private readonly Span span = new Span();
    public float m_secPerUnit = 1200f;
    public int m_maxHoney = 4;
    public float m_honey;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetTimeSinceLastUpdate() => (float)span.Next();

    public void UpdateBees() => m_honey = Math.Min(m_maxHoney, m_honey + GetTimeSinceLastUpdate() / m_secPerUnit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => name + " (honey " + (int)m_honey + " / " + m_maxHoney + ")";
}

public sealed class Fireplace : MonoBehaviour
{
    private readonly Span span = new Span();
    public float m_secPerFuel = 3f * 60f;
    public float m_fuel = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public double GetTimeSinceLastUpdate() => span.Next();

    public void UpdateFireplace() => m_fuel = Math.Max(0f, m_fuel - (float)(GetTimeSinceLastUpdate() / m_secPerFuel));
}

public sealed class SapCollector : MonoBehaviour
{
    private readonly Span span = new Span();
    public float m_secPerUnit = 60f;
    public float m_sap;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetTimeSinceLastUpdate() => (float)span.Next();

    public void UpdateTick() => m_sap += GetTimeSinceLastUpdate() / m_secPerUnit;
}

public sealed class CookingStation : MonoBehaviour
{
    public float m_secPerFuel = 5000f;
    public float m_fuel = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFuel(float dt) => m_fuel = Math.Max(0f, m_fuel - dt / m_secPerFuel);
}

public sealed class WearNTear : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_noRoofWear = true;
    public bool m_haveRoof;
    public float m_health = 100f;
    public float m_rainWearPerSecond = 0.05f;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Rain wears an unroofed piece that wears without a roof.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_noRoofWear && !m_haveRoof && EnvMan.instance != null && EnvMan.instance.IsWet())
            m_health = Math.Max(0f, m_health - time * m_rainWearPerSecond);
    }
}
