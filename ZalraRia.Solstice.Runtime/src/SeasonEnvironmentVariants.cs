/*
 * Adds seasonal copies of existing game environments to the environment manager and takes them out
 * again. Each copy is cloned from a source environment and renamed to its variant. Its night fog
 * and sun colours are tinted toward the variant's colour, and on instances with UI its clear-day
 * lighting may also be dimmed. Ensure is called repeatedly and resets its retry count whenever the
 * manager or its environment count changes. Restore first moves any running seasonal weather back
 * to a source environment, then removes only the clones it recorded and clears all tracking state.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Solstice.Integration;
using ZalraRia.Solstice.Weather;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Solstice.Runtime
{
    /// <summary>
    /// Owns only the seasonal environment clones. It never writes biome pools or
    /// periods; other weather providers may reference the same clones as their own data.
    /// </summary>
    public static class SeasonEnvironmentVariants
    {
        /// <summary>
        /// Limit on counted Ensure calls that found something missing, counted since the manager or
        /// its environment count last changed.
        /// </summary>
        private const int UpdateAttempts = 120;
        /// <summary>
        /// Lerp weight toward the season colour: a channel at 0.2 with a season value of 0.8
        /// becomes 0.2 + 0.35 × 0.6 = 0.41.
        /// </summary>
        private const float Tint = 0.35f;
        private static CyribexLog log;
        private static int attempts;
        private static EnvMan observed;
        /// <summary>
        /// -1 matches no real count, so the first Ensure after Restore always resets attempts.
        /// </summary>
        private static int environmentCount = -1;
        private static readonly List<EnvSetup> Owned = new List<EnvSetup>();
        /// <summary>
        /// Variant names already warned about, so each missing-source message is logged once until
        /// Shutdown.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);

        public static void Initialize(CyribexLog logger) { log = logger; }

        public static void Ensure(EnvMan envMan, bool countUpdate)
        {
            if (envMan == null) return;
            if (!SolsticeModules.Active(SolsticeModule.Seasons) || Plugin.Settings == null
                || !Plugin.Settings.Get<bool>(Config.SolsticeSettings.General.Enabled))
            {
                // With seasons disabled, existing clones are removed rather than new ones added.
                Restore(envMan);
                return;
            }
            int count = envMan.m_environments?.Count ?? 0;
            if (observed != envMan || environmentCount != count)
            {
                observed = envMan;
                environmentCount = count;
                attempts = 0;
            }
            // Only counted calls stop at the cap; uncounted calls keep trying on every call.
            if (countUpdate && attempts >= UpdateAttempts) return;

            bool added = false;
            foreach (EnvironmentVariant variant in EnvironmentVariants.All)
            {
                if (variant.Name.StartsWith("Tempest", StringComparison.Ordinal)) continue;
                // Variants already registered are skipped, so repeated calls never append
                // duplicates.
                if (envMan.GetEnv(variant.Name) != null) continue;

                // Set before the source check, so a variant whose source is still missing also
                // counts toward the cap.
                added = true;
                EnvSetup source = Find(envMan, variant.Source);
                if (source == null)
                {
                    if (Warned.Add(variant.Name))
                        log?.Verbose($"Seasonal environment {variant.Name} has no source {variant.Source} yet.");
                    continue;
                }
                EnvSetup clone = source.Clone();
                clone.m_name = variant.Name;
                // Clones of the snow sources are marked not wet.
                if (variant.Source == "Snow" || variant.Source == "SnowStorm"
                    || variant.Source == "Twilight_Snow" || variant.Source == "Twilight_SnowStorm") clone.m_isWet = false;
                if (variant.Name == "Swamp Summer")
                {
                    clone.m_isCold = false;
                    clone.m_isColdAtNight = false;
                }
                // Variant channels are 0–255 values, scaled to Unity's 0–1 range.
                Color season = new Color(variant.Red / 255f, variant.Green / 255f, variant.Blue / 255f);
                clone.m_fogColorNight = Color.Lerp(clone.m_fogColorNight, season, Tint);
                clone.m_sunColorNight = Color.Lerp(clone.m_sunColorNight, season, Tint);
                // Headless instances skip the daytime dimming.
                if (CyribexHeadless.AllowsUi) DimLowlandClear(clone, variant.Name);
                envMan.AppendEnvironment(clone);
                // Only clones recorded here are removed by Restore.
                Owned.Add(clone);
                SeasonFrame.Mark(SeasonFrameSystem.EnvironmentVariants);
            }

            // Re-read after appending so the next call does not mistake its own additions for a
            // changed manager and reset attempts.
            environmentCount = envMan.m_environments?.Count ?? 0;
            if (countUpdate && added) attempts++;
        }

        public static void Shutdown()
        {
            Restore(EnvMan.instance);
            attempts = 0;
            Warned.Clear();
            log = null;
        }

        public static void Restore(EnvMan envMan)
        {
            bool changed = false;
            if (envMan != null)
            {
                // Source returns the source environment only for active environments that are
                // seasonal variants, and null otherwise.
                EnvSetup current = Source(envMan, envMan.m_currentEnv);
                EnvSetup next = Source(envMan, envMan.m_nextEnv);
                EnvSetup previous = Source(envMan, envMan.m_prevEnv);
                if (current != null || next != null || previous != null)
                {
                    // Preference runs: next's source, then current's source, then the raw next or
                    // current environment, then previous's source. For example, with a seasonal
                    // current and a vanilla next, current's source is chosen.
                    EnvSetup fallback = next ?? current
                        ?? Source(envMan, envMan.m_nextEnv ?? envMan.m_currentEnv, true) ?? previous;
                    if (fallback != null)
                    {
                        envMan.QueueEnvironment(fallback);
                        envMan.InterpolateEnvironment(envMan.m_transitionDuration);
                        changed = true;
                    }
                }
                // Clones are removed after the transition has been queued toward a non-clone
                // environment.
                if (envMan.m_environments != null)
                    foreach (EnvSetup clone in Owned)
                        if (envMan.m_environments.Remove(clone)) changed = true;
            }
            if (changed) SeasonFrame.Mark(SeasonFrameSystem.EnvironmentVariants);
            Owned.Clear();
            attempts = 0;
            observed = null;
            environmentCount = -1;
        }

        private static EnvSetup Source(EnvMan envMan, EnvSetup environment, bool includeVanilla = false)
        {
            if (environment == null) return null;
            foreach (EnvironmentVariant variant in EnvironmentVariants.All)
                if (string.Equals(variant.Name, environment.m_name, StringComparison.Ordinal))
                    return Find(envMan, variant.Source);
            // With includeVanilla, a non-variant environment is returned as it stands.
            return includeVanilla ? environment : null;
        }

        private static void DimLowlandClear(EnvSetup clone, string name)
        {
            if (!SeasonSky.DimsLowlandClear(name)) return;
            clone.m_sunColorDay = ScaleColor(clone.m_sunColorDay, SeasonSky.ClearDaySun);
            clone.m_ambColorDay = ScaleColor(clone.m_ambColorDay, SeasonSky.ClearDayAmbient);
            clone.m_fogColorSunDay = ScaleColor(clone.m_fogColorSunDay, SeasonSky.ClearDayFogSun);
            clone.m_lightIntensityDay = SeasonSky.Scale(clone.m_lightIntensityDay, SeasonSky.ClearDayIntensity);
        }

        /// <summary>
        /// Scales RGB through SeasonSky.Scale and keeps alpha unchanged.
        /// </summary>
        private static Color ScaleColor(Color color, float factor)
            => new Color(SeasonSky.Scale(color.r, factor), SeasonSky.Scale(color.g, factor),
                SeasonSky.Scale(color.b, factor), color.a);

        private static EnvSetup Find(EnvMan envMan, string name)
        {
            // An exact lookup comes first; if it fails, a case-insensitive scan of the list runs
            // as a fallback.
            EnvSetup exact = envMan.GetEnv(name);
            if (exact != null) return exact;
            List<EnvSetup> envs = envMan.m_environments;
            if (envs == null) return null;
            foreach (EnvSetup env in envs)
                if (env != null && string.Equals(env.m_name, name, StringComparison.OrdinalIgnoreCase))
                    return env;
            return null;
        }
    }
}
