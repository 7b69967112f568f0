using ZalraRia.Solstice.Calendar;

namespace ZalraRia.Solstice.Weather {
    // Each season's edits to the biomes' weather lists. A new environment is a game
    // environment with the season's suffix (see EnvironmentVariants), cloned at run time.
    public static class SeasonBiomeEnvironments {
        private static readonly SeasonEnvironmentRules Spring = new SeasonEnvironmentRules {
            Add = {
                new EnvironmentAdd("Meadows", "Rain", 0.5f),
                new EnvironmentAdd("BlackForest", "Rain", 0.5f),
            },
        };

        private static readonly SeasonEnvironmentRules Summer = new SeasonEnvironmentRules {
            Add = { new EnvironmentAdd("Swamp", "Swamp Summer", 1f) },
            Remove = { new EnvironmentRemove("Meadows", "Rain") },
        };

        private static readonly SeasonEnvironmentRules Fall = new SeasonEnvironmentRules {
            Add = {
                new EnvironmentAdd("Meadows", "Misty Fall", 1f),
                new EnvironmentAdd("BlackForest", "Misty Fall", 1f),
            },
        };

        private static readonly SeasonEnvironmentRules Winter = new SeasonEnvironmentRules {
            Add = {
                new EnvironmentAdd("Meadows", "Snow Winter", 1f),
                new EnvironmentAdd("BlackForest", "Snow Winter", 1f),
                new EnvironmentAdd("Swamp", "Snow Winter", 1f),
                new EnvironmentAdd("Plains", "SnowStorm Winter", 0.5f),
                new EnvironmentAdd("Mistlands", "Twilight_Snow Winter", 1f),
                new EnvironmentAdd("Mistlands", "Twilight_SnowStorm Winter", 0.5f),
            },
            Replace = {
                new EnvironmentReplace("Clear", "Clear Winter"),
                new EnvironmentReplace("Heath clear", "Heath clear Winter"),
                new EnvironmentReplace("Rain", "Snow Winter"),
            },
            Remove = { new EnvironmentRemove("Plains", "Misty") },
        };

        // Never null; the same rules object each time for a season.
        public static SeasonEnvironmentRules For(Season season) {
            switch (season) {
                case Season.Spring: return Spring;
                case Season.Summer: return Summer;
                case Season.Fall: return Fall;
                default: return Winter;
            }
        }
    }
}
