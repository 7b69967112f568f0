/*
 * Holds the constant key name tied to the season clock.
 */
using System.Globalization;

namespace ZalraRia.Solstice.Calendar
{
    public static class SeasonClockKey
    {
        public const string Value = "mw.solstice.clock";
    }
}
