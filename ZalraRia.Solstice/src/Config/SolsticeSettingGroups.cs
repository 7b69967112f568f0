using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Effects;

namespace ZalraRia.Solstice.Config
{
    /// <summary>The general switch for the seasons.</summary>
    public sealed class GeneralSettings
    {
        /// <summary>
        /// The section name is shared by every key in the group; changing it renames the stored
        /// settings.
        /// </summary>
        private const string Section = "General";

        internal GeneralSettings()
        {
            Enabled = SolsticeSetting.Toggle(Section, "Enabled", true, SettingScope.ServerAuthoritative,
                "Off: no season effects and no seasonal weather; the world runs on the game's own rules. The season is still reported to other mods.");
        }

        /// <summary>That the seasons apply at all. Off, no season effect or seasonal weather applies; the season is still reported to other mods. The default is on.</summary>
        public SolsticeSetting<bool> Enabled { get; }

        /// <summary>Every setting in the group.</summary>
        public IEnumerable<SolsticeSetting> Entries() => new SolsticeSetting[] { Enabled };
    }

    /// <summary>The seasons' lengths, one per season, defaulting to the season effects' defaults.</summary>
    public sealed class CalendarSettings
    {
        private const string Section = "Calendar";
        /// <summary>
        /// Indexed by the season's integer value, so seasons must number from 0 to 3.
        /// </summary>
        private readonly SolsticeSetting<int>[] days = new SolsticeSetting<int>[Seasons.Count];

        internal CalendarSettings()
        {
            // Each length defaults to the season effects' default and must lie within 1 to 100, or
            // composition fails.
            foreach (var season in Seasons.All)
                days[(int)season] = SolsticeSetting.Integer(Section, $"Days In {season}", SeasonEffects.Defaults(season).DaysInSeason, 1, 100, SettingScope.ServerAuthoritative,
                    $"Length of {season.ToString().ToLowerInvariant()} in in-game days. The year is the four seasons in turn. The season already underway keeps its start day. A shorter length can end it on the next morning, and the new lengths apply to the seasons that follow.");
        }

        /// <summary>The setting for this season's length, in in-game days.</summary>
        public SolsticeSetting<int> DaysIn(Season season) => days[(int)season];

        /// <summary>Every setting in the group, in presentation order.</summary>
        public IEnumerable<SolsticeSetting> Entries() => days;
    }

    /// <summary>One season's group of effect settings, defaulting to the season effects' defaults.</summary>
    public sealed class SeasonGroup
    {
        /// <summary>
        /// Kept so Resolve starts from this season's own defaults.
        /// </summary>
        private readonly Season season;

        internal SeasonGroup(Season season)
        {
            this.season = season;
            // Every default here must fit 0 to 10 for multipliers, or the Number factory rejects
            // it at composition.
            var d = SeasonEffects.Defaults(season);
            var name = season.ToString();
            var lower = name.ToLowerInvariant();
            // The section is the season's name, so the four groups share keys without clashing, as
            // in Winter.Plants Growth Multiplier.
            PlantsGrowth = Multiplier(name, "Plants Growth Multiplier", d.PlantsGrowthMultiplier, $"How fast plants and crops grow and ripen in {lower}. 1 is normal; 0 stops growth.");
            Beehive = Multiplier(name, "Beehive Production Multiplier", d.BeehiveProductionMultiplier, $"How fast beehives make honey in {lower}. 1 is normal; 0 stops them.");
            FoodDrain = Multiplier(name, "Food Drain Multiplier", d.FoodDrainMultiplier, $"How fast eaten food runs out in {lower}. 1 is normal; below 1 food lasts longer.");
            StaminaDrain = Multiplier(name, "Stamina Drain Multiplier", d.StaminaDrainMultiplier, $"How much stamina your actions use in {lower}. 1 is normal; below 1 you tire more slowly.");
            FireplaceDrain = Multiplier(name, "Fireplace Drain Multiplier", d.FireplaceDrainMultiplier, $"How fast fireplaces, braziers, smelters and cooking fires burn their fuel in {lower}. 1 is normal; above 1 they burn faster.");
            SapCollecting = Multiplier(name, "Sap Collecting Speed Multiplier", d.SapCollectingSpeedMultiplier, $"How fast sap extractors fill in {lower}. 1 is normal.");
            RestedDuration = Multiplier(name, "Rested Buff Duration Multiplier", d.RestedBuffDurationMultiplier, $"How long the Rested effect lasts in {lower}. 1 is normal.");
            WindIntensity = Multiplier(name, "Wind Intensity Multiplier", d.WindIntensityMultiplier, $"How strong the wind is in {lower}. 1 is normal.");
            RainProtection = SolsticeSetting.Toggle(name, "Rain Protection", d.RainProtection, SettingScope.ServerAuthoritative,
                $"On: rain does not wear down roofed or unroofed buildings in {lower} (snow replaces the rain).");
        }

        /// <summary>
        /// Every seasonal multiplier uses the range 0 to 10; 0 switches the effect off.
        /// </summary>
        private static SolsticeSetting<float> Multiplier(string section, string key, float value, string description)
            => SolsticeSetting.Number(section, key, value, 0f, 10f, SettingScope.ServerAuthoritative, description);

        /// <summary>The season this group acts in.</summary>
        public Season Season => season;

        /// <summary>The multiplier on crop growth and ripening.</summary>
        public SolsticeSetting<float> PlantsGrowth { get; }
        /// <summary>The multiplier on beehive production.</summary>
        public SolsticeSetting<float> Beehive { get; }
        /// <summary>The multiplier on food drain.</summary>
        public SolsticeSetting<float> FoodDrain { get; }
        /// <summary>The multiplier on stamina drain.</summary>
        public SolsticeSetting<float> StaminaDrain { get; }
        /// <summary>The multiplier on fireplace fuel drain.</summary>
        public SolsticeSetting<float> FireplaceDrain { get; }
        /// <summary>The multiplier on sap collecting speed.</summary>
        public SolsticeSetting<float> SapCollecting { get; }
        /// <summary>The multiplier on the Rested buff duration.</summary>
        public SolsticeSetting<float> RestedDuration { get; }
        /// <summary>The multiplier on the wind.</summary>
        public SolsticeSetting<float> WindIntensity { get; }
        /// <summary>The rain and building protection in this season.</summary>
        public SolsticeSetting<bool> RainProtection { get; }

        /// <summary>Every setting in the group, in presentation order.</summary>
        public IEnumerable<SolsticeSetting> Entries()
            => new SolsticeSetting[] { PlantsGrowth, Beehive, FoodDrain, StaminaDrain, FireplaceDrain, SapCollecting, RestedDuration, WindIntensity, RainProtection };

        /// <summary>This season's effects from the chosen values, the rest carried from the defaults.</summary>
        public SeasonEffects Resolve(Func<SolsticeSetting<float>, float> number, Func<SolsticeSetting<bool>, bool> toggle)
        {
            // Starting from the defaults carries over any effect field that has no setting in this
            // group.
            var effects = SeasonEffects.Defaults(season);
            effects.PlantsGrowthMultiplier = number(PlantsGrowth);
            effects.BeehiveProductionMultiplier = number(Beehive);
            effects.FoodDrainMultiplier = number(FoodDrain);
            effects.StaminaDrainMultiplier = number(StaminaDrain);
            effects.FireplaceDrainMultiplier = number(FireplaceDrain);
            effects.SapCollectingSpeedMultiplier = number(SapCollecting);
            effects.RestedBuffDurationMultiplier = number(RestedDuration);
            effects.WindIntensityMultiplier = number(WindIntensity);
            // The callbacks supply the values; the group does no correction of its own here.
            effects.RainProtection = toggle(RainProtection);
            return effects;
        }
    }

    /// <summary>The four per-season groups.</summary>
    public sealed class SeasonSettingGroups
    {
        /// <summary>
        /// One group per season, built in Seasons.All order and indexed by the season's integer
        /// value.
        /// </summary>
        private readonly SeasonGroup[] groups = Seasons.All.Select(s => new SeasonGroup(s)).ToArray();

        internal SeasonSettingGroups() { }

        /// <summary>The group for this season.</summary>
        public SeasonGroup For(Season season) => groups[(int)season];

        /// <summary>Every setting of every group, in presentation order.</summary>
        public IEnumerable<SolsticeSetting> Entries() => groups.SelectMany(g => g.Entries());
    }

    /// <summary>Crop protection and winter freezing. The host or server sets these for everyone.</summary>
    public sealed class ProtectionSettings
    {
        private const string Section = "Protection";

        internal ProtectionSettings()
        {
            HeatProtectsCrops = SolsticeSetting.Toggle(Section, "Heat Protects Crops", true, SettingScope.ServerAuthoritative,
                "On: crops near a fire (heat) do not die of cold in a winter that stops growth.");
            ShieldProtects = SolsticeSetting.Toggle(Section, "Shield Generator Protects", true, SettingScope.ServerAuthoritative,
                "On: places inside a shield generator dome are outside the seasonal effects, good and bad.");
            ShieldWinterOnly = SolsticeSetting.Toggle(Section, "Shield Generator Protects In Winter Only", true, SettingScope.ServerAuthoritative,
                "On: the dome protects in winter only. Off: it protects in every season.");
            // Prefab names in the default must survive WinterCrops.Normalize unchanged, or
            // composition fails.
            WinterHardyCrops = SolsticeSetting.Text(Section, "Winter Hardy Crops", "Pickable_Carrot,Pickable_Barley,Pickable_Barley_Wild,Pickable_Flax,Pickable_Flax_Wild,Pickable_Thistle,Pickable_Mushroom_Magecap",
                SettingScope.ServerAuthoritative, "Grown crop prefab names, separated by commas, whose plants live through a winter that stops growth. Plants that tolerate cold always do.", WinterCrops.Normalize);
            CropsPerish = SolsticeSetting.Toggle(Section, "Crops Perish", true, SettingScope.ServerAuthoritative,
                "On: ripe crops on the control list can freeze and perish in a winter that stops growth. The host or server sets this for everyone. A crop that perishes drops its normal harvest at the crop. A crop that survives stays ripe to pick.");
            // Day 1 to 100, matching the range of a season's length; a day beyond the winter's
            // length is never reached.
            PerishFromDay = SolsticeSetting.Integer(Section, "Perish From Day", CropWinter.DefaultPerishDay, 1, 100, SettingScope.ServerAuthoritative,
                "The winter day a controlled crop starts freezing. Earlier days it is only out in the cold. The host or server sets this for everyone.");
            // 0 to 3600 seconds; 0 gives no grace period.
            FreezeSeconds = SolsticeSetting.Number(Section, "Freeze Seconds", CropWinter.DefaultFreezeSeconds, 0f, 3600f, SettingScope.ServerAuthoritative,
                "How many real seconds a controlled crop freezes before it either survives or perishes. Sleep and time skips do not shorten this grace period. The host or server sets this for everyone.");
            // A probability from 0 to 1; the default 0.33 keeps about one crop in three ripe.
            WinterHarvestChance = SolsticeSetting.Number(Section, "Winter Harvest Chance", CropWinter.DefaultHarvestChance, 0f, 1f, SettingScope.ServerAuthoritative,
                "The chance, from 0 to 1, that a controlled crop stays ripe after it finishes freezing. The host or server sets this for everyone. 0 always perishes. 1 always stays ripe.");
            // This default is also checked against WinterCrops.Normalize at composition.
            CropsToControl = SolsticeSetting.Text(Section, "Crops To Control", "Pickable_Barley,Pickable_Barley_Wild,Pickable_Dandelion,Pickable_Flax,Pickable_Flax_Wild,Pickable_SeedCarrot,Pickable_SeedOnion,Pickable_SeedTurnip,Pickable_Thistle,Pickable_Turnip",
                SettingScope.ServerAuthoritative, "Prefab names, separated by commas, of ripe crops that can freeze and perish. The host or server sets this for everyone.", WinterCrops.Normalize);
        }

        /// <summary>Whether crops near a fire are protected from winter.</summary>
        public SolsticeSetting<bool> HeatProtectsCrops { get; }
        /// <summary>Whether a shield generator dome protects.</summary>
        public SolsticeSetting<bool> ShieldProtects { get; }
        /// <summary>Whether the shield protects in winter only.</summary>
        public SolsticeSetting<bool> ShieldWinterOnly { get; }
        /// <summary>The grown crops whose plants live through a winter that stops growth, as prefab names separated by commas.</summary>
        public SolsticeSetting<string> WinterHardyCrops { get; }
        /// <summary>Whether ripe controlled crops can freeze and perish in winter.</summary>
        public SolsticeSetting<bool> CropsPerish { get; }
        /// <summary>The winter day a controlled crop starts freezing; earlier days it is only out in the cold.</summary>
        public SolsticeSetting<int> PerishFromDay { get; }
        /// <summary>Real seconds a controlled crop freezes before it survives or perishes.</summary>
        public SolsticeSetting<float> FreezeSeconds { get; }
        /// <summary>The chance, from 0 to 1, that a controlled crop stays ripe after it finishes freezing.</summary>
        public SolsticeSetting<float> WinterHarvestChance { get; }
        /// <summary>The crops whose ripe plants can freeze and perish, as prefab names separated by commas.</summary>
        public SolsticeSetting<string> CropsToControl { get; }

        /// <summary>Every setting in the group, in presentation order.</summary>
        public IEnumerable<SolsticeSetting> Entries()
            => new SolsticeSetting[] { HeatProtectsCrops, ShieldProtects, ShieldWinterOnly, WinterHardyCrops, CropsPerish, PerishFromDay, FreezeSeconds, WinterHarvestChance, CropsToControl };
    }

    /// <summary>The season status, warm clothes and the cooling foods. The host or server sets these for everyone.</summary>
    public sealed class ClimateSettings
    {
        private const string Section = "Climate";

        internal ClimateSettings()
        {
            SeasonStatus = SolsticeSetting.Toggle(Section, "Season Status", true, SettingScope.ServerAuthoritative,
                "On: the season's status effect applies outdoors, except in the Ashlands and the Deep North. The host or server sets this for everyone. A shield dome does not block it.");
            WarmClothesOverheat = SolsticeSetting.Toggle(Section, "Warm Clothes Overheat", true, SettingScope.ServerAuthoritative,
                "On: two or more frost-resistant clothes in a hot season slow stamina and Eitr recovery, unless the player is indoors, sheltered, in cold weather or has eaten a cooling food. The host or server sets this for everyone.");
            // The list holds both a prefab name and a localisation token, so either form of the
            // food can match.
            CoolingFoods = SolsticeSetting.Text(Section, "Cooling Foods", "Eyescream,$item_eyescream", SettingScope.ServerAuthoritative,
                "Food names or prefab names, separated by commas, that stop the warm-clothes overheat. The host or server sets this for everyone. The default is Eyescream.", WinterCrops.Normalize);
        }

        /// <summary>The season's own status effect outdoors. The default is on.</summary>
        public SolsticeSetting<bool> SeasonStatus { get; }
        /// <summary>Whether two pieces of frost-resistant clothing slow stamina and Eitr recovery in a hot season. The default is on.</summary>
        public SolsticeSetting<bool> WarmClothesOverheat { get; }
        /// <summary>Food names or prefab names, separated by commas, that stop the warm-clothes overheat.</summary>
        public SolsticeSetting<string> CoolingFoods { get; }

        /// <summary>Every setting in the group, in presentation order.</summary>
        public IEnumerable<SolsticeSetting> Entries()
            => new SolsticeSetting[] { SeasonStatus, WarmClothesOverheat, CoolingFoods };
    }

    /// <summary>The client-local notice toggle: the message at the start of a season.</summary>
    public sealed class NoticeSettings
    {
        private const string Section = "Notices";

        internal NoticeSettings()
        {
            // Local scope means Decide never blocks this toggle, whatever the server.
            SeasonMessage = SolsticeSetting.Toggle(Section, "Season Message", true, SettingScope.Local,
                "A center message when a new season starts. Local to this player.");
        }

        /// <summary>The season-start notice's toggle.</summary>
        public SolsticeSetting<bool> SeasonMessage { get; }

        /// <summary>The group's entry.</summary>
        public IEnumerable<SolsticeSetting> Entries() => new SolsticeSetting[] { SeasonMessage };
    }

    /// <summary>The client-local visual toggles: each player picks the season's look without touching the server.</summary>
    public sealed class VisualSettings
    {
        private const string Section = "Visuals";

        internal VisualSettings()
        {
            WorldTint = SolsticeSetting.Toggle(Section, "World Tint", true, SettingScope.Local,
                "Solstice colors grass, leaves and the ground for the season on this client. Spring and summer stay green and fall turns leaves amber. Winter color follows Snow Cover. Local to this player. The server does not override it. Takes effect at once. Off restores the game's colors.");
            SnowCover = SolsticeSetting.Toggle(Section, "Snow Cover", true, SettingScope.Local,
                "In winter, Solstice covers Meadows, Black Forest, Swamp and Plains ground with the game's mountain snow, following the winter day. Grass thins and turns frosty, flowers drop out, and leaves take a light snow while trunks stay brown. Open ground stays a little under full mountain white. It also raises the game's own snow level on materials that already have one. Local to this player. The server does not override it. Solstice does not save snow onto buildings and does not add a snow mesh. Takes effect at once. Off restores the ground, the grass and the textures.");
            FrozenWater = SolsticeSetting.Toggle(Section, "Frozen Water", true, SettingScope.Local,
                "On the winter days when shallow water freezes, Solstice tints the shallow color, and the top color and foam when the water has them, toward an icy blue. The water stays partly transparent, and the ripples are spaced out. Local to this player. The server does not override it. A missing property is left as it is. Solstice does not add ice you can walk on. Takes effect at once. Off restores the water.");
            MinimapTint = SolsticeSetting.Toggle(Section, "Minimap Tint", true, SettingScope.Local,
                "Solstice tints the small map and the large map for the season. Terrain, pins and fog stay the game's. Local to this player. The server does not override it. Takes effect at once. Off restores the maps.");
            SeasonIndicator = SolsticeSetting.Toggle(Section, "Season Indicator", true, SettingScope.Local,
                "Solstice shows the current season and day in a small plate under the compass. Local to this player. The server does not override it. The plate stays off the compass and the status effect row. Takes effect at once.");
            SeasonIcons = SolsticeSetting.Toggle(Section, "Season Icons", true, SettingScope.Local,
                "Solstice draws a small mark for the season on the season plate and on the season status. The marks are drawn by Solstice in the Cyribex colors. Local to this player. The server does not override it. Takes effect at once. Off removes the mark from the plate. Winter keeps the Solstice winter mark on the status so it stays visible on a bright sky. Other seasons use the game's status icon.");
            HeatMeter = SolsticeSetting.Toggle(Section, "Heat Meter", true, SettingScope.Local,
                "Solstice shows a small meter of warm-clothes heat in a hot season. It fills while frost-resistant clothes are worn outdoors and empties indoors, in shelter, in cold weather, or after a cooling food. Two or more pieces is the overheat that slows stamina and Eitr recovery. Local to this player. The server does not override it. The meter stays off the compass, the status row, notices and the hotbar. Takes effect at once. A narrow window leaves the word off when it would be smaller than 8 pixels, and a window at least 1280 wide keeps the word.");
        }

        /// <summary>The seasonal colors of grass, leaves and ground.</summary>
        public SolsticeSetting<bool> WorldTint { get; }
        /// <summary>Mountain-snow cover on the lowland ground, in winter only.</summary>
        public SolsticeSetting<bool> SnowCover { get; }
        /// <summary>The shallow-water tint on the winter days when the shallow water freezes.</summary>
        public SolsticeSetting<bool> FrozenWater { get; }
        /// <summary>The seasonal tint of the maps.</summary>
        public SolsticeSetting<bool> MinimapTint { get; }
        /// <summary>The season plate under the compass.</summary>
        public SolsticeSetting<bool> SeasonIndicator { get; }
        /// <summary>The season marks on the plate and the season status.</summary>
        public SolsticeSetting<bool> SeasonIcons { get; }
        /// <summary>The heat meter: a small fill of warm-clothes heat in a hot season.</summary>
        public SolsticeSetting<bool> HeatMeter { get; }

        /// <summary>Every setting in the group, in presentation order.</summary>
        public IEnumerable<SolsticeSetting> Entries()
            => new SolsticeSetting[] { WorldTint, SnowCover, FrozenWater, MinimapTint, SeasonIndicator, SeasonIcons, HeatMeter };
    }

    /// <summary>The client-local music toggle: the seasonal music choice.</summary>
    public sealed class MusicSettings
    {
        private const string Section = "Music";

        internal MusicSettings()
        {
            SeasonalMusic = SolsticeSetting.Toggle(Section, "Seasonal Music", true, SettingScope.Local,
                "Solstice plays one of the game's own music tracks for the season, such as a brighter plains or meadow track in summer and a quieter mountain or Deep North track in winter. Combat, bosses, locations, sailing, morning, evening and the home track are left alone. Local to this player. The server does not override it. Takes effect at once. Off returns to the game's music. A dedicated server does not play music.");
        }

        /// <summary>The seasonal music choice's toggle. Off leaves the game's choice untouched.</summary>
        public SolsticeSetting<bool> SeasonalMusic { get; }

        /// <summary>Every setting in the group, in presentation order.</summary>
        public IEnumerable<SolsticeSetting> Entries() => new SolsticeSetting[] { SeasonalMusic };
    }

    /// <summary>The Solstice cheats.</summary>
    public sealed class CheatSettings
    {
        private const string Section = "Cheats";

        internal CheatSettings()
        {
            // Fully qualified because the property being set has the same name as the enum type.
            SeasonOverride = SolsticeSetting.CheatChoice(Section, "Season Override", global::ZalraRia.Solstice.Config.SeasonOverride.Off, "Holds the world in one season for everyone, whatever the calendar says (Off lets the calendar run). Spring, Summer, Fall or Winter.");
        }

        /// <summary>The season held for everyone, or off.</summary>
        public SolsticeSetting<SeasonOverride> SeasonOverride { get; }

        /// <summary>Every entry, in presentation order.</summary>
        public IEnumerable<SolsticeSetting> Entries() => new SolsticeSetting[] { SeasonOverride };
    }
}
