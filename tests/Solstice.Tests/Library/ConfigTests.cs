/*
 * Pins down the settings side: importing a season JSON document into a plan of setting changes,
 * the settings catalogue with its lookup, clamping and construction checks, the locked values of
 * cheats, and who may edit which setting in a session. The import tests only inspect the returned
 * plan, so nothing here writes a setting.
 */
using System;
using System.Linq;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Config;
using Xunit;

namespace Solstice.Tests.Library;

public class ConfigTests
{
    [Fact]
    public void FourSeasonImportMapsFieldsAndSortsTheRest()
    {
        // Mapped keys become changes keyed by setting id, with numbers rounded to three places
        // (1.23456 gives 1.235). nightLength is listed as Unmapped, and the rest land in Unknown
        // as season-prefixed paths, including the non-object spring entry.
        var plan = SeasonConfigImport.Plan("""
            { "winter": { "daysInSeason": 12, "plantsGrowthMultiplier": 1.23456, "rainProtection": false,
                          "nightLength": 40, "colour": "blue", "foodDrainMultiplier": [1] },
              "spring": 3 }
            """);
        Assert.True(plan.Ok);
        Assert.Contains(plan.Changes, c => c.Id == "Calendar.Days In Winter" && c.Text == "12");
        Assert.Contains(plan.Changes, c => c.Id == "Winter.Plants Growth Multiplier" && c.Text == "1.235");
        Assert.Contains(plan.Changes, c => c.Id == "Winter.Rain Protection" && c.Text == "false");
        Assert.Equal(new[] { "winter.nightLength" }, plan.Unmapped);
        // Unknown is sorted before the comparison, so its order is not part of what is tested.
        // Every change id must also resolve in the catalogue.
        Assert.Equal(new[] { "spring", "winter.colour", "winter.foodDrainMultiplier" }, plan.Unknown.OrderBy(u => u, StringComparer.Ordinal));
        Assert.All(plan.Changes, c => Assert.NotNull(SolsticeSettings.Find(c.Id)));
    }

    [Fact]
    public void SingleSeasonImportUsesTheSeasonField()
    {
        // With a top-level season field, the other keys apply to that season, and Unmapped paths
        // carry its lower-case name.
        var plan = SeasonConfigImport.Plan("{\"season\":\"Summer\",\"beehiveProductionMultiplier\":2,\"torchAsFiresource\":true}");
        Assert.True(plan.Ok);
        var change = Assert.Single(plan.Changes);
        Assert.Equal("Summer.Beehive Production Multiplier", change.Id);
        Assert.Equal("2", change.Text);
        Assert.Equal(new[] { "summer.torchAsFiresource" }, plan.Unmapped);
    }

    /// <summary>
    /// Blank input, a non-object, an unknown season name and malformed JSON all fail with a message
    /// and leave Changes empty. Syntax errors name a position.
    /// </summary>
    [Theory]
    [InlineData("   ", "empty")]
    [InlineData("[1,2]", "JSON object")]
    [InlineData("{\"season\":\"Monsoon\"}", "season field")]
    [InlineData("{\"winter\":{\"daysInSeason\":}}", "position")]
    [InlineData("{\"winter\":{} } extra", "position")]
    [InlineData("{\"a\":\"unterminated}", "position")]
    [InlineData("{\"a\":tru}", "position")]
    [InlineData("{\"a\":1.}", "position")]
    public void ImportErrorsChangeNothing(string json, string words)
    {
        var plan = SeasonConfigImport.Plan(json);
        Assert.False(plan.Ok);
        Assert.Empty(plan.Changes);
        Assert.Contains(words, plan.Error);
    }

    [Fact]
    public void JsonReaderReadsEscapesNumbersAndNesting()
    {
        // The season name matches regardless of case, -1.5e1 is written back as -15, and the
        // string "0.5" is taken as a number. The whole nested value under x is reported once as
        // fall.x, and the changes keep document order.
        var plan = SeasonConfigImport.Plan("""{"season":"fall","restedBuffDurationMultiplier":-1.5e1,"x":{"y":[true,null,{"z":"\u0041\n"}]},"windIntensityMultiplier":"0.5"}""");
        Assert.True(plan.Ok);
        Assert.Equal(new[] { ("Fall.Rested Buff Duration Multiplier", "-15"), ("Fall.Wind Intensity Multiplier", "0.5") },
            plan.Changes.Select(c => (c.Id, c.Text)));
        Assert.Equal(new[] { "fall.x" }, plan.Unknown);
    }

    [Fact]
    public void ImportAppliesOnlyOverUntouchedDefaults()
    {
        // Only the first call applies: the first value must equal the second and the third must
        // differ from it. A null first value never applies.
        Assert.True(SeasonConfigImport.ShouldApply("1", "1", "2"));
        Assert.False(SeasonConfigImport.ShouldApply("3", "1", "2"));
        Assert.False(SeasonConfigImport.ShouldApply("1", "1", "1"));
        Assert.False(SeasonConfigImport.ShouldApply(null, "1", "2"));
    }

    [Fact]
    public void CatalogueFindsNormalizesAndClamps()
    {
        // Find returns the same instance the typed catalogue exposes, and days in a season clamp
        // into 1 to 100.
        var days = (SolsticeSetting<int>)SolsticeSettings.Find("Calendar.Days In Winter");
        Assert.Same(SolsticeSettings.Calendar.DaysIn(Season.Winter), days);
        Assert.Equal(100, days.Normalize(250));
        Assert.Equal(1, days.Normalize(0));
        Assert.Null(SolsticeSettings.Find("Calendar.Days In Monsoon"));
        Assert.Null(SolsticeSettings.Find(null));

        var growth = SolsticeSettings.Seasons.For(Season.Winter).PlantsGrowth;
        // Above-range floats clamp to 10, while NaN and a boxed non-number fall back to the
        // default.
        Assert.Equal(10f, growth.Normalize(12.5f));
        Assert.Equal(growth.Default, growth.Normalize(float.NaN));
        Assert.Equal(growth.Default, growth.NormalizeBoxed("text"));

        var cheat = SolsticeSettings.Cheats.SeasonOverride;
        // An undefined enum value normalizes to Off. CategoryOf accepts only cheats and throws for
        // other settings.
        Assert.Equal(SeasonOverride.Off, cheat.Normalize((SeasonOverride)42));
        Assert.Equal(CheatCategory.World, SolsticeSettings.CategoryOf(cheat));
        Assert.Throws<ArgumentException>(() => SolsticeSettings.CategoryOf(days));

        // List values are trimmed and empty entries dropped. Ids are unique across the whole
        // catalogue.
        Assert.Equal("a,b", SolsticeSettings.Protection.CropsToControl.Normalize(" a, ,b ,"));
        Assert.Equal(SolsticeSettings.All.Count, SolsticeSettings.All.Select(s => s.Id).Distinct().Count());
        Assert.Contains(SolsticeSettings.All, s => s.Section == "Visuals");
        Assert.Equal(Season.Fall, SeasonOverride.Fall.ToSeason());
        Assert.Null(SeasonOverride.Off.ToSeason());
    }

    [Fact]
    public void CatalogueRejectsBadCompositions()
    {
        // Each build is refused: an integer defaulting to 0 with bounds 1 to 100, a cheat toggle
        // defaulting to true with safe value false, a hidden cheat, a section with a leading
        // space, and a number with bounds 2 to 1.
        Assert.Throws<ArgumentException>(() => SolsticeSetting.Integer("S", "K", 0, 1, 100, SettingScope.Local, "d"));
        Assert.Throws<ArgumentException>(() => SolsticeSetting.Toggle("S", "K", true, SettingScope.Cheat, "d", safe: false));
        Assert.Throws<ArgumentException>(() => SolsticeSetting.Toggle("S", "K", false, SettingScope.Cheat, "d", safe: false, hidden: true));
        Assert.Throws<ArgumentException>(() => SolsticeSetting.Toggle(" S", "K", false, SettingScope.Local, "d"));
        Assert.Throws<ArgumentException>(() => SolsticeSetting.Number("S", "K", 1, 2, 1, SettingScope.Local, "d"));
    }

    [Fact]
    public void CheatsTakeTheirSafeValueWhileLocked()
    {
        var cheat = SolsticeSettings.Cheats.SeasonOverride;
        // While locked, a cheat yields its safe value, Off, whatever was asked. A non-cheat
        // setting throws.
        Assert.Equal(SeasonOverride.Off, SolsticeCheats.Effective(cheat, true, SeasonOverride.Winter));
        Assert.Equal(SeasonOverride.Winter, SolsticeCheats.Effective(cheat, false, SeasonOverride.Winter));
        Assert.Throws<ArgumentException>(() => SolsticeCheats.Effective(SolsticeSettings.General.Enabled, false, true));
    }

    [Theory]
    [InlineData(true, ServerKind.Unknown, false, SettingScope.Cheat, BlockReason.None)]
    [InlineData(false, ServerKind.Unknown, true, SettingScope.Local, BlockReason.None)]
    [InlineData(false, ServerKind.Unknown, true, SettingScope.ServerAuthoritative, BlockReason.AuthorityPending)]
    [InlineData(false, ServerKind.Vanilla, true, SettingScope.Cheat, BlockReason.VanillaServer)]
    [InlineData(false, ServerKind.CrucibleWithoutSolstice, true, SettingScope.Cheat, BlockReason.ProductDisabled)]
    [InlineData(false, ServerKind.Solstice, true, SettingScope.Cheat, BlockReason.None)]
    [InlineData(false, ServerKind.Solstice, false, SettingScope.Cheat, BlockReason.NotAdmin)]
    [InlineData(false, ServerKind.Solstice, false, SettingScope.ServerAuthoritative, BlockReason.SetByServer)]
    public void SettingAccessDecides(bool authority, ServerKind server, bool admin, SettingScope scope, BlockReason expected)
    {
        var facts = new SessionFacts(authority, server, admin);
        Assert.Equal(expected, SettingAccess.Decide(scope, facts));
        if (expected != BlockReason.None) Assert.StartsWith("blocked_", SettingAccess.TextKey(expected));
        // CheatLocked looks only at authority and server kind, so a non-admin on a
        // ServerKind.Solstice server is not locked even though Decide still blocks their cheats.
        Assert.Equal(!authority && server != ServerKind.Solstice, SettingAccess.CheatLocked(facts));
    }
}
