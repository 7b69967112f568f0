// Stand-in for the game's network and world-data classes (global namespace, as in the game):
// a session with a world clock, object data keyed by hashed names, and the world's global keys.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process, for keys shared between peers.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < text.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ text[i];
                if (i + 1 < text.Length) hash2 = ((hash2 << 5) + hash2) ^ text[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public sealed class World
{
    public World(string name, long uid) { m_name = name; m_uid = uid; }
    public string m_name;
    public long m_uid;
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World World;
    public bool m_isServer = true;
    public double m_netTime;

    private void OnDestroy() => instance = null;

    public long GetWorldUID() => World != null ? World.m_uid : 0L;
    public bool IsServer() => m_isServer;
    public double GetTimeSeconds() => m_netTime;
}

public struct ZDOID
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
}

public sealed class ZDO
{
    private static uint next;
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    public ZDOID m_uid = new ZDOID(1L, ++next);

    public long GetLong(int hash, long defaultValue = 0L) => values.TryGetValue(hash, out object v) && v is long l ? l : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => values.TryGetValue(hash, out object v) && v is int i ? i : defaultValue;
    public string GetString(int hash, string defaultValue = "") => values.TryGetValue(hash, out object v) && v is string s ? s : defaultValue;
    public void Set(int hash, long value) => values[hash] = value;
    public void Set(int hash, int value, bool okForNotOwner = false) => values[hash] = value;
    public void Set(int hash, string value) => values[hash] = value;
}

public sealed class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    private readonly Dictionary<string, Delegate> rpcs = new Dictionary<string, Delegate>(StringComparer.Ordinal);
    public ZDO m_zdo = new ZDO();
    public bool m_owner = true;

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_owner;
    public ZDO GetZDO() => m_zdo;
    public void Register<T>(string name, Action<long, T> method) => rpcs[name] = method;

    /// <summary>Runs the named RPC here, as the owner receives it.</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        // The target is ignored and the handler runs at once on this object with sender 0, while
        // the game sends the call over the network and passes the calling peer's id as the sender.
        if (!rpcs.TryGetValue(method, out Delegate handler)) return;
        var arguments = new object[parameters.Length + 1];
        arguments[0] = 0L;
        Array.Copy(parameters, 0, arguments, 1, parameters.Length);
        handler.DynamicInvoke(arguments);
    }
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { instance = this; }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);
}

public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    /// <summary>The world's global keys, each a name and its value.</summary>
    public readonly Dictionary<string, string> m_globalKeys = new Dictionary<string, string>(StringComparer.Ordinal);

    public bool GetGlobalKey(string name, out string value) => m_globalKeys.TryGetValue(name, out value);
    public void SetGlobalKey(string name, string value) => m_globalKeys[name] = value;
}

public sealed class Game : MonoBehaviour
{
    public static Game instance;
    /// <summary>Food steps per second of game time.</summary>
    public static float m_foodRate = 1f;

    /// <summary>
    /// Returns the amount unchanged, while the game scales drops by the world's resource rate.
    /// </summary>
    public int ScaleDrops(GameObject drop, int amount) => amount;
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s != null && s.NameHash() == nameHash);
}
