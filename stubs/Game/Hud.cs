// Stand-in for the game's HUD, map, menus, centre messages and console (global namespace, as in
// the game). Messages and console lines go to standard output.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public sealed class Hud : MonoBehaviour
{
    public static Hud instance;
    public static bool m_userHidden;
    public GameObject m_rootObject;
    public RectTransform m_statusEffectListRoot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    public static bool IsUserHidden() => m_userHidden;
}

public sealed class HotkeyBar : MonoBehaviour { }

public sealed class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public static bool m_open;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;

    public static bool IsOpen() => m_open;
}

public static class InventoryGui
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public sealed class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool localize = true)
        => System.Console.Out.WriteLine("[" + (type == MessageType.Center ? "Centre" : "Message") + "] " + text);
}

/// <summary>The game's console: runs registered commands and prints their lines.</summary>
public sealed class Console : MonoBehaviour
{
    public static Console instance;
    public static readonly Dictionary<string, Action<string[]>> m_commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);

    public void Print(string text) => System.Console.Out.WriteLine(text);

    /// <summary>A line whose first word is a registered command runs it; returns whether one ran.</summary>
    public bool TryRunCommand(string line)
    {
        string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !m_commands.TryGetValue(words[0], out Action<string[]> command)) return false;
        var args = new string[words.Length - 1];
        Array.Copy(words, 1, args, 0, args.Length);
        command(args);
        return true;
    }
}
