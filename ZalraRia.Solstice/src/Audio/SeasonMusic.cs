/*
 * Chooses which music track, if any, should play for a season and an environment name. IsReserved
 * rejects empty names, names equal to an Exact entry and names containing any Fragments entry, all
 * ignoring case. Select applies IsReserved to the environment and to each track. Each enabled
 * track left is scored against the season's ordered keyword list. An earlier keyword wins, then a
 * higher Rank, then the smaller name in ordinal ignore-case order. The result is an index into
 * tracks, or -1 when nothing qualifies.
 */
using System;
using ZalraRia.Solstice.Calendar;

namespace ZalraRia.Solstice.Audio
{
    public readonly struct MusicTrack
    {
        public MusicTrack(string name, bool ambient, bool enabled)
        {
            // A null name becomes empty so Select can read Name.Length safely; Select skips empty
            // names.
            Name = name == null ? "" : name;
            Ambient = ambient;
            Enabled = enabled;
        }

        public string Name { get; }

        public bool Ambient { get; }

        public bool Enabled { get; }
    }

    public static class SeasonMusic
    {
        /// <summary>
        /// Matched against the whole name, ignoring case.
        /// </summary>
        private static readonly string[] Exact =
        {
            "combat", "intro", "respawn", "home", "sailing", "sailing_ashlands",
            "morning", "evening", "menu", "wakeup",
        };

        /// <summary>
        /// Matched anywhere in the name, so a track such as "meadow_combat" is reserved through
        /// "combat".
        /// </summary>
        private static readonly string[] Fragments =
        {
            "boss", "combat", "location", "crypt", "dungeon", "cave", "mine",
            "event", "raid", "sailing", "queen", "fader", "eikthyr", "elder", "bonemass",
            "moder", "yagluth", "gdking", "goblinking", "dragon", "frozenking", "hive",
            "battle", "cottage", "ruins", "fortress", "village", "hildir", "haldor",
            "tower", "sanctum", "memorial", "witch", "camp", "music_",
        };

        /// <summary>
        /// Order matters: KeyIndex returns the first key the name contains, and Select prefers
        /// lower indexes. In Summer, "plains" tracks therefore beat "meadow" tracks.
        /// </summary>
        private static readonly string[] SpringKeys = { "meadow", "blackforest", "black forest" };

        private static readonly string[] SummerKeys = { "plains", "meadow", "blackforest", "black forest" };

        private static readonly string[] FallKeys = { "blackforest", "black forest", "swamp", "mountain" };

        private static readonly string[] WinterKeys = { "deepnorth", "deep north", "mountain", "swamp", "mistland", "ocean" };

        public static bool IsReserved(string name)
        {
            // A null or empty environment counts as reserved, so Select returns -1 for it.
            if (string.IsNullOrEmpty(name))
                return true;

            for (int i = 0; i < Exact.Length; i++)
            {
                if (string.Equals(name, Exact[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            for (int i = 0; i < Fragments.Length; i++)
            {
                if (name.IndexOf(Fragments[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        public static int Select(Season season, string environmentName, MusicTrack[] tracks, int count)
        {
            if (IsReserved(environmentName) || tracks == null || count <= 0)
                return -1;

            string[] keys = Keys(season);
            int best = -1;
            int bestKey = int.MaxValue;
            int bestRank = int.MinValue;
            // Only the first count entries are examined, clamped to the array length.
            int limit = count < tracks.Length ? count : tracks.Length;
            for (int i = 0; i < limit; i++)
            {
                MusicTrack track = tracks[i];
                if (!track.Enabled || track.Name.Length == 0 || IsReserved(track.Name))
                    continue;

                int keyIndex = KeyIndex(keys, track.Name);
                if (keyIndex < 0)
                    continue;

                int rank = Rank(season, track);
                // Winter example: "deepnorth_a" (key 0) beats "mountain_night" (key 2) whatever
                // their ranks. Between two "mountain" tracks, the ambient one ranks one higher.
                if (best < 0 || keyIndex < bestKey
                    || (keyIndex == bestKey && rank > bestRank)
                    || (keyIndex == bestKey && rank == bestRank
                        && string.Compare(track.Name, tracks[best].Name, StringComparison.OrdinalIgnoreCase) < 0))
                {
                    best = i;
                    bestKey = keyIndex;
                    bestRank = rank;
                }
            }

            // A winner whose name equals the environment name, ignoring case, also yields -1.
            return best >= 0
                && !string.Equals(tracks[best].Name, environmentName, StringComparison.OrdinalIgnoreCase)
                ? best
                : -1;
        }

        private static string[] Keys(Season season)
        {
            switch (season)
            {
                case Season.Spring: return SpringKeys;
                case Season.Summer: return SummerKeys;
                case Season.Fall: return FallKeys;
                // Winter and any undefined Season value both use WinterKeys.
                default: return WinterKeys;
            }
        }

        /// <summary>
        /// Returns the first key in list order that appears in the name, not the key found earliest
        /// in the name.
        /// </summary>
        private static int KeyIndex(string[] keys, string name)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                if (name.IndexOf(keys[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return i;
            }
            return -1;
        }

        private static int Rank(Season season, MusicTrack track)
        {
            bool night = track.Name.IndexOf("night", StringComparison.OrdinalIgnoreCase) >= 0;
            // Winter scores "night" names 2, Spring and Summer score names without "night" 2, and
            // Fall scores 0. Ambient adds 1, giving a range of 0 to 3. For example, an ambient
            // Summer track without "night" scores 3.
            int score = season == Season.Winter ? (night ? 2 : 0)
                : season == Season.Fall ? 0 : (night ? 0 : 2);
            if (track.Ambient)
                score++;
            return score;
        }
    }
}
