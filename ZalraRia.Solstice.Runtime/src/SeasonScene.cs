using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Solstice.Runtime;

// HUD objects are destroyed silently on reconnect or character switch: drop
// our references whenever the scene, the HUD or the local player is recreated.
internal static class SeasonScene
{
    public static void Entered()
    {
        // Every HUD-bound reference is dropped before new objects exist, so nothing is laid out
        // against destroyed transforms.
        SeasonIndicator.Shutdown();
        SeasonHeatHud.Shutdown();
        SeasonStatus.ReleaseLive();
        SeasonMarks.ReleaseDestroyed();
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class World
    {
        private static void Postfix()
        {
            Entered();
        }
    }

    [HarmonyPatch(typeof(Hud), "Awake")]
    private static class HudAwake
    {
        private static void Postfix()
        {
            Entered();
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    private static class PlayerAwake
    {
        private static void Postfix(Player __instance)
        {
            // Awake runs for every Player, including remote ones; only the local player, or one
            // before m_localPlayer is set, resets status state.
            if (__instance == null) return;
            var local = Player.m_localPlayer;
            // Another player's Awake must not clear the local player's live status.
            if (local != null && local != __instance) return;
            SeasonStatus.ReleaseLive();
        }
    }
}
