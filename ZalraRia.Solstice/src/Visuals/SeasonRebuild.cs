namespace ZalraRia.Solstice.Visuals
{
    /// <summary>Decides whether the sleep label needs its glyph again.</summary>
    public static class SeasonRebuild
    {
        /// <summary>True when any part of the sleep label differs from what drew it last.</summary>
        public static bool Text(bool sameObject, string text, string cached, int day, int cachedDay, int length, int cachedLength)
        {
            // A different object always rebuilds, even with identical text.
            if (!sameObject)
            {
                return true;
            }

            if (!string.Equals(text, cached, System.StringComparison.Ordinal))
            {
                return true;
            }

            // Day or length changes rebuild even when the text is unchanged.
            return day != cachedDay || length != cachedLength;
        }
    }
}
