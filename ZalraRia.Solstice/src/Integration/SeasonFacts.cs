/*
 * Turns season facts into one semicolon-separated key=value string and reads single values back
 * out of such a string. SeasonFactValues only holds the values. Format writes them in a fixed key
 * order using the invariant culture. TryGet scans the text for one key, so a reader needs nothing
 * but the string.
 */
using System;
using System.Globalization;

namespace ZalraRia.Solstice.Integration;

/// <summary>The values published as season facts.</summary>
public readonly struct SeasonFactValues(
    bool available, int season, int calendarSeason, int day, int length, int dayOfYear, int year,
    int worldDay, int anchor, int revision, bool held, bool effects, int nightPercent, float dayStart,
    float wood, float meat, float breed, bool torch, float torchDrain, bool overheat, float growth,
    float snow, bool ice)
{
    public bool Available { get; } = available;
    public int Season { get; } = season;
    public int CalendarSeason { get; } = calendarSeason;
    public int Day { get; } = day;
    public int Length { get; } = length;
    public int DayOfYear { get; } = dayOfYear;
    public int Year { get; } = year;
    public int WorldDay { get; } = worldDay;
    public int Anchor { get; } = anchor;
    public int Revision { get; } = revision;
    public bool Held { get; } = held;
    public bool Effects { get; } = effects;
    public int NightPercent { get; } = nightPercent;
    public float DayStart { get; } = dayStart;
    public float Wood { get; } = wood;
    public float Meat { get; } = meat;
    public float Breed { get; } = breed;
    public bool Torch { get; } = torch;
    public float TorchDrain { get; } = torchDrain;
    public bool Overheat { get; } = overheat;
    public float Growth { get; } = growth;
    public float Snow { get; } = snow;
    public bool Ice { get; } = ice;
}

public static class SeasonFacts
{
    public const string Id = "cyribex.seasons.facts";

    public static readonly Version ContractVersion = new(1, 0);

    public static string Format(SeasonFactValues facts)
    {
        // Unavailable facts give an empty string, and for that TryGet returns false for every key.
        if (!facts.Available) return "";
        // The invariant culture keeps digits and the decimal point the same whatever the machine's
        // locale, so the text comes out identical everywhere.
        var c = CultureInfo.InvariantCulture;
        // Floats get at most three decimals with trailing zeros dropped, so 0.8 gives 0.8 and 1.0
        // gives 1. Booleans are written as 1 or 0.
        return string.Join(";",
            "season=" + facts.Season.ToString(c),
            "calendar=" + facts.CalendarSeason.ToString(c),
            "day=" + facts.Day.ToString(c),
            "length=" + facts.Length.ToString(c),
            "doy=" + facts.DayOfYear.ToString(c),
            "year=" + facts.Year.ToString(c),
            "world=" + facts.WorldDay.ToString(c),
            "anchor=" + facts.Anchor.ToString(c),
            "rev=" + facts.Revision.ToString(c),
            "held=" + (facts.Held ? "1" : "0"),
            "effects=" + (facts.Effects ? "1" : "0"),
            "night=" + facts.NightPercent.ToString(c),
            "daystart=" + facts.DayStart.ToString("0.###", c),
            "wood=" + facts.Wood.ToString("0.###", c),
            "meat=" + facts.Meat.ToString("0.###", c),
            "breed=" + facts.Breed.ToString("0.###", c),
            "torch=" + (facts.Torch ? "1" : "0"),
            "torchdrain=" + facts.TorchDrain.ToString("0.###", c),
            "overheat=" + (facts.Overheat ? "1" : "0"),
            "growth=" + facts.Growth.ToString("0.###", c),
            "snow=" + facts.Snow.ToString("0.###", c),
            "ice=" + (facts.Ice ? "1" : "0"));
    }

    /// <summary>
    /// Returns the first pair whose text before its first '=' equals the key exactly, so torch
    /// never matches torchdrain. The value is everything after that '='. Pairs with no '=' or an
    /// empty key are skipped, and null text gives false. Example: season=2;day=5 with key day gives
    /// 5.
    /// </summary>
    public static bool TryGet(string? text, string key, out string value)
    {
        value = "";
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(key)) return false;
        foreach (var pair in text.Split(';'))
        {
            var separator = pair.IndexOf('=');
            if (separator <= 0 || !string.Equals(pair[..separator], key, StringComparison.Ordinal)) continue;
            value = pair[(separator + 1)..];
            return true;
        }
        return false;
    }
}
