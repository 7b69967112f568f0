/*
 * Exposes Solstice's read-only state to Crucible as five named capabilities: the season view, the
 * season clock, the season facts text, HUD occupancy and a diagnostics report. Each provider reads
 * SolsticeSeasons and related runtime state only when it is called, so consumers always get
 * current values and nothing is cached here. Register must run against the product's registration
 * before any consumer can resolve these names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Integration;

namespace ZalraRia.Solstice.Runtime;

/// <summary>
/// Solstice's presentation face: the season view, clock, facts, HUD occupancy and
/// diagnostics, registered with Crucible. This class only reports and never decides.
/// </summary>
public static class SeasonCapability
{
    public static void Register(ProductRegistration registration)
    {
        // The view is handed out as a six-int tuple taken straight from SolsticeSeasons.View.
        registration.AddCapability<Func<Tuple<int, int, int, int, int, int>>>(
            "cyribex.seasons.view", SeasonView.ContractVersion, Provide);
        registration.AddCapability<Func<(int season, int dayInSeason, int daysInSeason, int dayOfYear, int yearLength, int worldDay, int anchorDay, int revision)>>(
            "cyribex.seasons.clock", SeasonClockView.ContractVersion, Clock);
        registration.AddCapability<Func<string>>("cyribex.seasons.facts", SeasonFacts.ContractVersion, Facts);
        // HUD occupancy is delegated to SeasonIndicator and versioned by the shared Cyribex
        // contract rather than a Solstice one.
        registration.AddCapability<Func<Tuple<bool, float, float, float, float>>>(
            "cyribex.hud.occupied",
            Cyribex.Contracts.HudOccupiedContract.ContractVersion,
            SeasonIndicator.Occupied);
        registration.AddCapability<Func<IReadOnlyList<string>>>(
            "cyribex.diagnostics.com.cyribex.solstice", new Version(1, 0), Describe);
    }

    private static Tuple<int, int, int, int, int, int> Provide() => SolsticeSeasons.View.ToTuple();

    /// <summary>
    /// With no clock the default tuple is returned, so all eight fields read as zero.
    /// </summary>
    private static (int season, int dayInSeason, int daysInSeason, int dayOfYear, int yearLength, int worldDay, int anchorDay, int revision) Clock()
        => SolsticeSeasons.Clock is { } clock ? SeasonClockView.FromClock(clock).ToTuple() : default;

    private static string Facts() => SolsticeSeasons.Facts();

    private static IReadOnlyList<string> Describe()
    {
        var lines = new List<string>();
        var decision = SolsticeModules.StepAside;
        // The steps-aside suffix joins the source names of every notice, and appears only when the
        // decision has any.
        lines.Add("module: seasons " + (SolsticeModules.Active(SolsticeModule.Seasons) ? "on" : "off") +
            (decision.Any ? " (steps aside: " + string.Join(", ", decision.Notices.Select(n => n.SourceName)) + ")" : ""));

        var view = SolsticeSeasons.View;
        // An unavailable view collapses to a single line, and the hold, effects and clock details
        // are shown only when the view is available.
        lines.Add(view.Available
            ? "season: " + (Season)view.Season + ", day " + view.DayInSeason + " of " + view.DaysInSeason +
              ", day " + view.DayOfYear + " of " + view.YearLength +
              (SolsticeSeasons.Held != null ? " (held by the Season Override cheat)" : "") +
              ", effects " + (SolsticeSeasons.Effects != null ? "on" : "off") +
              (SolsticeSeasons.Clock is { } clock ? ", clock revision " + clock.Revision : "")
            : "season: unavailable");

        // The music description is appended with no separator added here.
        lines.Add(SeasonVisuals.Describe() + (SeasonIndicator.Showing ? ", plate" : "") + SeasonMusicRuntime.Describe());
        lines.Add("weather reset " + (SolsticeWeather.RefreshPending ? "waiting" : "idle") +
            (SolsticeWeather.LastDecision.Yield ? ", yielding to " + SolsticeWeather.LastDecision.Reason : ""));
        return lines;
    }
}
