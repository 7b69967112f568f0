/*
 * Replaces the game's ambient environment music with a season-specific track while the seasonal
 * music setting is on. A Harmony postfix on MusicMan.GetEnvironmentMusic passes each result to
 * Apply. Apply swaps the result only when it is the environment's current, non-reserved ambient
 * track. Choose flattens MusicMan's clip list into MusicTrack entries, asks SeasonMusic.Select for
 * one and caches that pick by season, clip count and ambient name. Invalidate drops the cache and,
 * if the setting is now off, stops the substituted track. Shutdown resets all of the static state.
 */
using System;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Solstice.Audio;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Config;
using ZalraRia.Solstice.Integration;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Solstice.Runtime
{
    public static class SeasonMusicRuntime
    {
        #region Fields

        /// <summary>
        /// Reusable staging arrays: buffer holds the compacted tracks and source maps each one back
        /// to its index in MusicMan.m_music, since null or unnamed clips are left out.
        /// </summary>
        private static MusicTrack[] buffer = Array.Empty<MusicTrack>();
        private static int[] source = Array.Empty<int>();
        /// <summary>
        /// int.MinValue is never a season value, so setting it forces the next Choose to rebuild.
        /// </summary>
        private static int cachedSeason = int.MinValue;
        private static int cachedCount = -1;
        private static string cachedAmbient;
        private static MusicMan.NamedMusic chosen;
        /// <summary>
        /// Name of the track Apply last substituted; Release stops only that track and Describe
        /// reports it.
        /// </summary>
        private static string playing;

        #endregion
        #region Lifecycle

        public static void Invalidate()
        {
            var stamp = SeasonFrame.Stamp();
            cachedSeason = int.MinValue;
            if (!Wanted()) Release();
            SeasonFrame.Add(SeasonFrameSystem.MusicInvalidate, stamp);
        }

        public static void Shutdown()
        {
            Release();
            cachedSeason = int.MinValue;
            cachedAmbient = null;
            chosen = null;
            buffer = Array.Empty<MusicTrack>();
            source = Array.Empty<int>();
        }

        public static string Describe()
        {
            return playing == null ? "" : " music " + playing;
        }

        #endregion
        #region Methods

        public static void Apply(MusicMan music, ref MusicMan.NamedMusic result)
        {
            if (!CyribexHeadless.AllowsUi || music == null || result == null || !Wanted()) return;
            var view = SolsticeSeasons.View;
            if (!view.Available || view.Season < 0 || view.Season >= Seasons.Count) return;
            var env = EnvMan.instance;
            var ambient = env != null ? env.GetAmbientMusic() : null;
            // Only a result that is the environment's current ambient track is replaced; any other
            // result passes through unchanged.
            if (string.IsNullOrEmpty(ambient) || !string.Equals(result.m_name, ambient, StringComparison.Ordinal)) return;
            if (SeasonMusic.IsReserved(ambient)) return;
            var picked = Choose(music, (Season)view.Season, ambient);
            if (picked == null || ReferenceEquals(picked, result)) return;
            result = picked;
            playing = picked.m_name;
        }

        private static bool Wanted()
        {
            var settings = Plugin.Settings;
            return settings != null && settings.Get(SolsticeSettings.Music.SeasonalMusic);
        }

        private static MusicMan.NamedMusic Choose(MusicMan music, Season season, string ambient)
        {
            var clips = music.m_music;
            var count = clips != null ? clips.Count : 0;
            // Cache hit when season, clip count and ambient name all match; the cached pick may be
            // null.
            if (cachedSeason == (int)season && cachedCount == count && string.Equals(cachedAmbient, ambient, StringComparison.Ordinal)) return chosen;
            cachedSeason = (int)season;
            cachedCount = count;
            cachedAmbient = ambient;
            chosen = null;
            if (clips == null || count == 0) return null;
            if (buffer.Length < count)
            {
                // Capacity starts at 16 and doubles until it fits, e.g. 40 clips give 16, 32, then
                // 64; source is resized alongside so indices stay aligned.
                var size = buffer.Length == 0 ? 16 : buffer.Length;
                while (size < count) size *= 2;
                buffer = new MusicTrack[size];
                source = new int[size];
            }
            var n = 0;
            for (var i = 0; i < count; i++)
            {
                var named = clips[i];
                if (named == null || string.IsNullOrEmpty(named.m_name)) continue;
                // Disabled or clipless entries are still listed but flagged unusable, rather than
                // skipped.
                var usable = named.m_enabled && named.m_clips != null && named.m_clips.Length != 0;
                buffer[n] = new MusicTrack(named.m_name, named.m_ambientMusic, usable);
                source[n] = i;
                n++;
            }
            var index = SeasonMusic.Select(season, ambient, buffer, n);
            if (index < 0) return null;
            // Select indexes the compacted buffer, and source converts that index back to the
            // position in m_music.
            chosen = clips[source[index]];
            return chosen;
        }

        private static void Release()
        {
            var held = playing;
            // playing is cleared even in headless mode, so Describe stops reporting it.
            playing = null;
            if (!CyribexHeadless.AllowsUi || held == null) return;
            var music = MusicMan.instance;
            // Stops playback only if the current track is still the one this code substituted.
            if (music != null && music.GetCurrentMusic() == held) music.StopMusic();
        }

        #endregion
    }

    [HarmonyPatch(typeof(MusicMan), "GetEnvironmentMusic")]
    internal static class SeasonMusicPatch
    {
        #region Methods

        private static void Postfix(MusicMan __instance, ref MusicMan.NamedMusic __result)
        {
            SeasonMusicRuntime.Apply(__instance, ref __result);
        }

        #endregion
    }
}
