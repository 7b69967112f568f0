using ZalraRia.Solstice.Calendar;

namespace ZalraRia.Solstice.Config
{
    /// <summary>Helpers for the season override.</summary>
    public static class SeasonOverrides
    {
        /// <summary>The season this override holds, or null when it is off.</summary>
        public static Season? ToSeason(this SeasonOverride value)
            => value == SeasonOverride.Off ? null : (Season)((int)value - 1);
    }
}
