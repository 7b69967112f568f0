/*
 * Reshapes the weather pool the game offers for a biome according to the current season's
 * environment rules. A Harmony postfix on GetAvailableEnvironments first makes sure seasonal
 * clones exist. It then turns the game's entries into weights, lets EnvironmentRules.Apply adjust
 * them, and converts the result back into entries. Tick handles requested refreshes: it checks an
 * optional weather-events provider and any forced or debug environment, then resets the
 * environment period when the refresh decides to go ahead. Rules are cached per season, and the
 * provider lookup is retried at most once per interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Config;
using ZalraRia.Solstice.Integration;
using ZalraRia.Solstice.Weather;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Solstice.Runtime
{
    /// <summary>
    /// Applies the current season's environment rules to the game's weather selection.
    /// </summary>
    public static class SolsticeWeather
    {
        /// <summary>
        /// Seconds between provider lookup attempts.
        /// </summary>
        private const float LookInterval = 5f;
        private static readonly EnvironmentRefresh Refresh = new EnvironmentRefresh();
        /// <summary>
        /// Missing environment names already logged, so each is reported only once until Shutdown.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>(StringComparer.Ordinal);
        private static CyribexLog log;
        /// <summary>
        /// Resolved weather-events capability; its tuple is interpreted by
        /// WeatherEventsContract.TryRead.
        /// </summary>
        private static Func<Tuple<int, int, float, int, bool, int>> provider;
        private static float nextLook;
        private static SeasonEnvironmentRules rules;
        /// <summary>
        /// Season the cached rules were built for.
        /// </summary>
        private static Season? rulesSeason;

        /// <summary>Why the last weather decision was made.</summary>
        public static WeatherYieldDecision LastDecision { get; private set; }

        /// <summary>Whether a refresh is waiting.</summary>
        public static bool RefreshPending => Refresh.Pending;

        public static void Initialize(CyribexLog logger) { log = logger; }

        public static void RequestRefresh() => Refresh.Request(Time.unscaledTimeAsDouble);

        public static void Tick()
        {
            if (!Refresh.Pending) return;
            EnvMan envMan = EnvMan.instance;
            // With no manager or no season effects, the pending refresh is dropped rather than
            // kept waiting.
            if (envMan == null || SolsticeSeasons.Effects == null) { Refresh.Cancel(); return; }
            // An environment forced by the game or by debug counts as forced.
            bool forced = !string.IsNullOrEmpty(envMan.m_forceEnv) || !string.IsNullOrEmpty(envMan.m_debugEnv);
            bool running = false;
            bool affected = false;
            // Without a provider, or with an unreadable state, running and affected stay false.
            if (WeatherEventsContract.TryRead(Provider(), out WeatherEventState state))
            {
                running = state.Running;
                affected = state.LocalAffected;
            }
            LastDecision = WeatherYield.Decide(running, affected, forced);
            // A true result means the refresh went ahead under this decision.
            if (Refresh.Tick(Time.unscaledTimeAsDouble, LastDecision))
            {
                // The next environment roll picks up the new season pool.
                envMan.m_environmentPeriod = -1L;
                log?.Verbose("Weather reset for the new season.");
            }
        }

        // A provider can be installed after Solstice initialises. Retry at a
        // bounded interval until it is resolved.
        private static Func<Tuple<int, int, float, int, bool, int>> Provider()
        {
            // Between lookups this returns the cached value, which may be null, without calling
            // the resolver.
            if (provider != null || Time.unscaledTime < nextLook) return provider;
            nextLook = Time.unscaledTime + LookInterval;
            // If resolution throws, provider is left null and is retried after the next interval.
            try
            {
                ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve(
                    "meadworks.weather.events", WeatherEventsContract.ContractVersion, out provider);
            }
            catch (Exception) { provider = null; }
            return provider;
        }

        private static SeasonEnvironmentRules Rules()
        {
            Season? season = SolsticeSeasons.Current;
            if (season == null || SolsticeSeasons.Effects == null) return null;
            // Rebuilt only when the season changes; otherwise the cached rules are reused.
            if (rules == null || rulesSeason != season.Value)
            {
                rules = SeasonBiomeEnvironments.For(season.Value);
                rulesSeason = season;
            }
            return rules;
        }

        public static void Shutdown()
        {
            Refresh.Cancel();
            provider = null;
            // Zero lets the first lookup after a restart happen at once.
            nextLook = 0f;
            rules = null;
            rulesSeason = null;
            Reported.Clear();
            log = null;
        }

        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetAvailableEnvironments))]
        private static class AvailableEnvironmentsPatch
        {
            [HarmonyPriority(Priority.High)]
            private static void Postfix(EnvMan __instance, BiomeSector biome, ref List<EnvEntry> __result)
            {
                try
                {
                    SeasonEnvironmentRules rules = SolsticeWeather.Rules();
                    // Runs before the rule checks, so clones are added even when no rules apply;
                    // the call is uncounted, so the retry cap never stops it.
                    SeasonEnvironmentVariants.Ensure(__instance, false);
                    if (rules == null || rules.Count == 0 || __result == null || biome == null) return;
                    // Stamp taken before the work, so the recorded WeatherListSwap covers the
                    // whole rebuild.
                    long stamp = SeasonFrame.Stamp();

                    BiomeEnvSetup overrideSetup = __instance.GetBiomeEnvSetup(biome.Biome);
                    // Null entries are dropped; each original entry is kept as Source so it can be
                    // reused unchanged.
                    IEnumerable<EnvironmentWeight> pool = __result.Where(e => e != null)
                        .Select(e => new EnvironmentWeight(e.m_environment, e.m_weight, e));
                    // The biome's setup name, or an empty string when there is none, selects the
                    // rules. Names the manager cannot find are passed to ReportMissing.
                    List<EnvironmentWeight> adjusted = EnvironmentRules.Apply(
                        rules, overrideSetup?.m_name ?? "", biome.Biome.ToString(), pool,
                        name => __instance.GetEnv(name) != null, ReportMissing);
                    var result = new List<EnvEntry>(adjusted.Count);
                    // Entries that came from the game are reused as they are; only names added by
                    // the rules get new entries with their environment looked up.
                    foreach (EnvironmentWeight weight in adjusted)
                        result.Add(weight.Source as EnvEntry ?? new EnvEntry
                        {
                            m_environment = weight.Name,
                            m_weight = weight.Weight,
                            m_env = __instance.GetEnv(weight.Name)
                        });
                    __result = result;
                    SeasonFrame.Add(SeasonFrameSystem.WeatherListSwap, stamp);
                }
                catch (Exception error)
                {
                    // An exception before the assignment leaves the game's own list in place.
                    SolsticeWeather.log?.Warning($"Seasonal weather not applied: {error.GetType().Name}: {error.Message}");
                }
            }

            private static void ReportMissing(string name)
            {
                if (SolsticeWeather.Reported.Add(name))
                    SolsticeWeather.log?.Verbose($"Seasonal environment {name} does not exist in this game; the vanilla weather stays.");
            }
        }
    }
}
