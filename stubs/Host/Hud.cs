// Part of the start program: does the game's part for the HUD, clothes, status and scene commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ZalraRia.Cyribex.Crucible.UI;

namespace Solstice.Host;

/// <summary>The HUD's status row, hotbar and notices as the game lays them out, the player's clothes, and the HUD commands.</summary>
public sealed partial class GameHost
{
    private KitHudPanel otherBox;

    private static RectTransform Rect(string name, Transform parent, float x, float y, float width, float height, params Type[] more)
    {
        var node = new GameObject(name, new[] { typeof(RectTransform) }.Concat(more).ToArray());
        var rect = (RectTransform)node.transform;
        rect.SetParent(parent, false);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    private void BuildClothes()
    {
        List<ItemDrop.ItemData> items = Player.m_localPlayer.GetInventory().m_inventory;
        foreach (string name in new[] { "CapeWolf", "ArmorWolfChest", "HelmetLeather" })
        {
            var item = new ItemDrop.ItemData { m_dropPrefab = Prefab(name), m_shared = { m_name = name } };
            if (name != "HelmetLeather")
                item.m_shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant });
            // The item is added straight to the inventory list, so it gets no grid position and
            // raises no change event, unlike the game's Inventory.AddItem.
            items.Add(item);
        }
    }

    /// <summary>The game's HUD work in a frame: one status row entry per effect on the player.</summary>
    private static void HudUpdate()
    {
        Hud hud = Hud.instance;
        Player player = Player.m_localPlayer;
        if (hud == null || hud.m_statusEffectListRoot == null || player == null) return;
        // Only the number of row entries follows the effects here. Each entry is a bare 32 by 32
        // rect, set 40 units apart, with nothing inside. The game's Hud instead builds each entry
        // from a template and gives it the effect's icon and name.
        RectTransform row = hud.m_statusEffectListRoot;
        List<StatusEffect> effects = player.GetSEMan().GetStatusEffects();
        while (row.childCount > effects.Count) UnityEngine.Object.Destroy(row.GetChild(row.childCount - 1).gameObject);
        while (row.childCount < effects.Count) Rect("StatusEffect", row, row.childCount * 40f, 0f, 32f, 32f);
    }

    private void BuildHudParts(RectTransform root)
    {
        RectTransform status = Hud.instance.m_statusEffectListRoot;
        status.anchoredPosition = new Vector2(900f, -60f);
        RectTransform hotbar = Hud.instance.GetComponentInChildren<HotkeyBar>(true).transform as RectTransform;
        hotbar.anchoredPosition = new Vector2(20f, -20f);
        for (int i = 0; i < 8; i++) Rect("Slot" + i, hotbar, i * 74f, 0f, 70f, 70f);
        var stack = (RectTransform)KitCanvas.Front.Find("Crucible_NoticeStack");
        stack.anchoredPosition = new Vector2(860f, -96f);
        stack.sizeDelta = new Vector2(200f, 30f);
    }

    private void AddHudCommands()
    {
        commands["hud"] = _ => Plate() + "\n" + Meter();
        commands["equip"] = a => Wear(a, true);
        commands["unequip"] = a => Wear(a, false);
        commands["open"] = a => Show(a[0], true);
        commands["close"] = a => Show(a[0], false);
        commands["notice"] = a =>
        {
            KitCanvas.Front.Find("Crucible_NoticeStack").gameObject.SetActive(a.Length > 0 && a[0] == "on");
            Frame(0.6f);
            return "Crucible notice " + (a.Length > 0 && a[0] == "on" ? "shown" : "gone") + ".";
        };
        commands["box"] = a =>
        {
            otherBox?.Dispose();
            otherBox = null;
            if (a.Length > 0 && a[0] == "on")
            {
                otherBox = KitHudPanel.Create((RectTransform)Hud.instance.m_rootObject.transform, "OtherMod_Box", new Vector2(320f, 60f), new Vector2(800f, 10f), "host.other.mod", "OtherMod_Box");
                otherBox.Update(true, false, 1f, 0f);
            }
            Frame(0.6f);
            return "Another mod's HUD box " + (otherBox != null ? "at 800, 10, 320 by 60." : "gone.");
        };
        commands["status"] = _ => string.Join("\n", Player.m_localPlayer.GetSEMan().GetStatusEffects().Select(Effect));
        commands["reenter"] = a => Reenter(a.Length > 0 ? a[0] : "world");
    }

    private static string Plate()
    {
        Transform root = Hud.instance != null ? Hud.instance.m_rootObject.transform : null;
        var plate = root?.Find("Solstice_Season") as RectTransform;
        if (plate == null) return "plate: none";
        var text = plate.GetComponentInChildren<TMPro.TMP_Text>(true);
        var mark = plate.Find("Mark").GetComponent<Image>();
        return "plate: " + (plate.gameObject.activeSelf ? "shown" : "hidden") + ", text \"" + text.text + "\", at " + Box(plate)
            + ", mark " + (mark.enabled && mark.sprite != null ? mark.sprite.name : "none");
    }

    private static string Meter()
    {
        Transform root = Hud.instance != null ? Hud.instance.m_rootObject.transform : null;
        var meter = root?.Find("Solstice_Heat") as RectTransform;
        if (meter == null) return "heat meter: none";
        var label = meter.GetComponentInChildren<TMPro.TMP_Text>(true);
        return "heat meter: " + (meter.gameObject.activeSelf ? "shown" : "hidden") + ", fill " + Number(meter.Find("Fill").GetComponent<Image>().fillAmount) + ", label \"" + label.text + "\" " + Number(label.fontSize) + ", at " + Box(meter);
    }

    private static string Box(RectTransform rect)
        => Number(rect.anchoredPosition.x) + ", " + Number(-rect.anchoredPosition.y) + ", " + Number(rect.sizeDelta.x) + " by " + Number(rect.sizeDelta.y);

    private static string Wear(string[] names, bool on)
    {
        foreach (var item in Player.m_localPlayer.GetInventory().m_inventory.Where(i => names.Contains(i.m_shared.m_name, StringComparer.OrdinalIgnoreCase)))
            item.m_equipped = on;
        return "Worn: " + string.Join(", ", Player.m_localPlayer.GetInventory().m_inventory.Where(i => i.m_equipped).Select(i => i.m_shared.m_name)) + ".";
    }

    private string Show(string what, bool open)
    {
        switch (what)
        {
            case "map": Minimap.m_open = open; break;
            case "inventory": InventoryGui.m_visible = open; break;
            case "menu": Menu.m_visible = open; break;
            case "hud": Hud.m_userHidden = !open; break;
            default: return "Open or close map, inventory, menu or hud.";
        }
        Frame(0.6f);
        return what + (open ? " open." : " closed.");
    }

    private static string Effect(StatusEffect effect)
    {
        string text = effect.name + " \"" + effect.m_name + "\" (" + effect.m_tooltip + "), icon " + (effect.m_icon != null ? effect.m_icon.name : "none");
        if (effect is SE_Stats stats)
            text += ", stamina regen " + Number(stats.m_staminaRegenMultiplier) + ", eitr regen " + Number(stats.m_eitrRegenMultiplier)
                + ", speed " + Number(stats.m_speedModifier) + ", noise " + Number(stats.m_noiseModifier)
                + ", damage [" + string.Join(", ", stats.m_mods.Select(m => m.m_type + " " + m.m_modifier)) + "]";
        if (effect is ZalraRia.Solstice.SolsticeSeasonStatus season)
            text += ", skills [" + string.Join(", ", season.Raise.Select(r => r.Key + " +" + Number(r.Value) + " level +" + Number(season.Levels[r.Key]))) + "]";
        return text;
    }

    /// <summary>Enters the world again, makes a new HUD, or spawns a new local player, as the game does.</summary>
    private string Reenter(string what)
    {
        switch (what)
        {
            case "world":
                ZNetScene.instance = Make<ZNetScene>("_ZNetScene");
                break;
            case "hud":
                UnityEngine.Object.Destroy(Hud.instance.m_rootObject);
                UnityEngine.Object.Destroy(Hud.instance.gameObject);
                BuildHud();
                BuildHudParts((RectTransform)Hud.instance.m_rootObject.transform);
                break;
            case "player":
                Player old = Player.m_localPlayer;
                Player.m_localPlayer = null;
                var node = Keep(new GameObject("Player", typeof(ZNetView)));
                node.transform.position = old.transform.position;
                Player.m_localPlayer = node.AddComponent<Player>();
                UnityEngine.Object.Destroy(old.gameObject);
                BuildClothes();
                break;
            default: return "Re-enter world, hud or player.";
        }
        Frame(0.6f);
        return "Entered a new " + what + ".";
    }
}
