namespace ZalraRia.Solstice.Visuals
{
    using ZalraRia.Solstice.Calendar;

    /// <summary>A small RGB value kept free of Unity so the colour math stays testable.</summary>
    public readonly struct Rgb
    {
        /// <summary>A colour from three channel multipliers.</summary>
        public Rgb(float r, float g, float b)
        {
            R = r;
            G = g;
            B = b;
        }

        /// <summary>The red multiplier.</summary>
        public float R { get; }

        /// <summary>The green multiplier.</summary>
        public float G { get; }

        /// <summary>The blue multiplier.</summary>
        public float B { get; }

        /// <summary>Clamps one multiplier between zero and one.</summary>
        public static float Clamp(float value)
        {
            // NaN passes through unchanged, since neither comparison holds for it.
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }

        /// <summary>Clamps every channel between zero and one.</summary>
        public Rgb Clamped()
        {
            return new Rgb(Clamp(R), Clamp(G), Clamp(B));
        }
    }

    /// <summary>Owns the colour each visual channel should have this frame.</summary>
    public static class SeasonTint
    {
        /// <summary>Snow appears only above this coverage.</summary>
        public const float SnowShowsFrom = 0.25f;

        /// <summary>Water and still water freeze by this much.</summary>
        public const float IceBlend = 0.55f;

        /// <summary>Ocean and rivers freeze a little less.</summary>
        public const float SurfaceIceBlend = 0.34f;

        /// <summary>Foam freezes by this much.</summary>
        public const float FoamIceBlend = 0.3f;

        /// <summary>The factor a frozen ripple amplitude is raised by.</summary>
        public const float RippleCalm = 1.45f;

        /// <summary>The most a frozen ripple amplitude may rise.</summary>
        public const float RippleCalmCap = 12f;

        /// <summary>The ice target for a blend.</summary>
        public static readonly Rgb Ice = new Rgb(0.45f, 0.64f, 0.8f);

        /// <summary>Snow white for the whitening blend.</summary>
        public static readonly Rgb SnowWhite = new Rgb(0.93f, 0.95f, 0.97f);

        /// <summary>One of the seasonal shader tints, computed without Unity.</summary>
        public static Rgb Apply(TintChannel channel, Season season, Rgb color, bool frozen)
        {
            // Shallow water ignores season and only takes the ice blend while frozen.
            if (channel == TintChannel.ShallowWater)
            {
                return Freeze(color, frozen);
            }

            // Multipliers above one can push a channel past one; clamping comes last.
            Rgb seasonal = Multiply(color, Multiplier(channel, season));
            if (season != Season.Winter)
            {
                return seasonal.Clamped();
            }

            // Winter greys each channel by its fade and then clamps.
            return Desaturate(seasonal, WinterFade(channel)).Clamped();
        }

        /// <summary>The seasonal multiplier for green surfaces.</summary>
        public static Rgb Multiplier(TintChannel channel, Season season)
        {
            switch (channel)
            {
                case TintChannel.Grass:
                    return Grass(season);
                case TintChannel.Leaf:
                    return Leaf(season);
                case TintChannel.Terrain:
                    return Terrain(season);
                case TintChannel.Map:
                    return Map(season);
                // Channels without a seasonal table keep their colour.
                default:
                    return new Rgb(1f, 1f, 1f);
            }
        }

        /// <summary>How strongly winter greys each channel out, before whitening.</summary>
        public static float WinterFade(TintChannel channel)
        {
            switch (channel)
            {
                case TintChannel.Grass:
                    return 0.9f;
                case TintChannel.Leaf:
                    return 0.94f;
                case TintChannel.Terrain:
                    return 0.4f;
                case TintChannel.Map:
                    return 0.35f;
                default:
                    return 0f;
            }
        }

        /// <summary>Every channel multiplied by the seasonal color before render clamping.</summary>
        public static Rgb Multiply(Rgb color, Rgb multiplier)
        {
            return new Rgb(color.R * multiplier.R, color.G * multiplier.G, color.B * multiplier.B);
        }

        /// <summary>Blends a colour toward its rec709 luminance by an amount.</summary>
        public static Rgb Desaturate(Rgb color, float amount)
        {
            if (amount <= 0f)
            {
                return color;
            }

            if (amount > 1f)
            {
                amount = 1f;
            }

            // Rec. 709 weights; a pure green of 1 has luminance 0.7152.
            float luminance = 0.2126f * color.R + 0.7152f * color.G + 0.0722f * color.B;
            float keep = 1f - amount;
            return new Rgb(
                color.R * keep + luminance * amount,
                color.G * keep + luminance * amount,
                color.B * keep + luminance * amount);
        }

        /// <summary>The HSV-style saturation the mod compares against, zero to one.</summary>
        public static float Saturation(Rgb color)
        {
            float maximum = color.R > color.G ? color.R : color.G;
            if (color.B > maximum)
            {
                maximum = color.B;
            }

            float minimum = color.R < color.G ? color.R : color.G;
            if (color.B < minimum)
            {
                minimum = color.B;
            }

            // Black or negative maxima count as zero saturation.
            return maximum <= 0f ? 0f : (maximum - minimum) / maximum;
        }

        /// <summary>Blends a surface colour toward the dingy ice colour while frozen.</summary>
        public static Rgb Freeze(Rgb color, bool frozen)
        {
            return FreezeAmount(color, frozen, IceBlend);
        }

        /// <summary>Blends toward ice by a given amount, or returns the color untouched while thawed.</summary>
        public static Rgb FreezeAmount(Rgb color, bool frozen, float blend)
        {
            if (!frozen || blend <= 0f)
            {
                return color;
            }

            if (blend > 1f)
            {
                blend = 1f;
            }

            return new Rgb(
                color.R + (Ice.R - color.R) * blend,
                color.G + (Ice.G - color.G) * blend,
                color.B + (Ice.B - color.B) * blend).Clamped();
        }

        /// <summary>Raises the shader's ripple amplitude while frozen, by the factor but no more than the cap.</summary>
        public static float CalmRipple(float original, bool frozen)
        {
            // Only finite, non-negative amplitudes change while frozen.
            if (!frozen || float.IsNaN(original) || float.IsInfinity(original) || original < 0f)
            {
                return original;
            }

            // Below an amplitude of about 26.7 the factor decides; above it the +12 cap does, e.g.
            // 40 becomes 52, not 58.
            float calmed = original * RippleCalm;
            float capped = original + RippleCalmCap;
            return calmed > capped ? capped : calmed;
        }

        /// <summary>Push a colour toward snow white by snow coverage, clamped in each channel.</summary>
        public static Rgb Whiten(Rgb color, float cover)
        {
            float level = SnowLevel(cover);
            if (level <= 0f)
            {
                return color;
            }

            return new Rgb(
                color.R + (SnowWhite.R - color.R) * level,
                color.G + (SnowWhite.G - color.G) * level,
                color.B + (SnowWhite.B - color.B) * level).Clamped();
        }

        /// <summary>The snow level for a coverage, zero below the threshold and one at full cover.</summary>
        public static float SnowLevel(float cover)
        {
            if (float.IsNaN(cover) || cover <= SnowShowsFrom)
            {
                return 0f;
            }

            // Coverage 0.25 to 1 maps to 0 to 1; 0.625 gives 0.5.
            float level = (cover - SnowShowsFrom) / (1f - SnowShowsFrom);
            return level < 0f ? 0f : level > 1f ? 1f : level;
        }

        /// <summary>The shader's snow value between the original and white, raised never lowered.</summary>
        public static float SnowApply(float original, float cover)
        {
            if (float.IsNaN(original))
            {
                original = 0f;
            }

            float level = SnowLevel(cover);
            // Snow only rises; an existing higher value is kept.
            return original > level ? original : level;
        }

        private static Rgb Grass(Season season)
        {
            switch (season)
            {
                case Season.Spring:
                    return new Rgb(0.9f, 1.12f, 0.86f);
                case Season.Summer:
                    return new Rgb(0.82f, 1.0f, 0.7f);
                case Season.Fall:
                    return new Rgb(1.15f, 0.92f, 0.58f);
                default:
                    return new Rgb(0.7f, 0.74f, 1.08f);
            }
        }

        private static Rgb Leaf(Season season)
        {
            switch (season)
            {
                case Season.Spring:
                    return new Rgb(0.86f, 1.16f, 0.78f);
                case Season.Summer:
                    return new Rgb(0.8f, 1.02f, 0.68f);
                case Season.Fall:
                    return new Rgb(1.4f, 0.58f, 0.26f);
                default:
                    return new Rgb(0.72f, 0.76f, 1.06f);
            }
        }

        private static Rgb Terrain(Season season)
        {
            switch (season)
            {
                case Season.Spring:
                    return new Rgb(0.97f, 1.05f, 0.95f);
                case Season.Summer:
                    return new Rgb(0.95f, 1.02f, 0.9f);
                case Season.Fall:
                    return new Rgb(1.08f, 0.97f, 0.84f);
                default:
                    return new Rgb(0.96f, 0.98f, 1.02f);
            }
        }

        private static Rgb Map(Season season)
        {
            switch (season)
            {
                case Season.Spring:
                    return new Rgb(0.93f, 1.05f, 0.92f);
                case Season.Summer:
                    return new Rgb(0.9f, 1.02f, 0.86f);
                case Season.Fall:
                    return new Rgb(1.1f, 0.95f, 0.8f);
                default:
                    return new Rgb(0.88f, 0.92f, 1f);
            }
        }

    }
}
