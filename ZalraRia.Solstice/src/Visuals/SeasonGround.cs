namespace ZalraRia.Solstice.Visuals
{
    using System;

    /// <summary>Lays winter snow over the terrain and plants.</summary>
    public static class SeasonGround
    {
        /// <summary>Biomes whose ground takes the seasonal height mask.</summary>
        public const int Meadows = 1;

        /// <summary>The other terrain biome.</summary>
        public const int Swamp = 2;

        /// <summary>The dark forest floor.</summary>
        public const int BlackForest = 8;

        /// <summary>The open Plains grass.</summary>
        public const int Plains = 16;

        /// <summary>Biomes that keep visible snow in winter.</summary>
        public const int SnowBiomes = Meadows | Swamp | BlackForest | Plains;

        /// <summary>No surface goes fully white.</summary>
        public const float MaskCap = 0.8f;

        /// <summary>The frost overlay is quantized into four alpha steps.</summary>
        public const int FrostSteps = 4;

        /// <summary>One frame stops rewriting once two ms passes.</summary>
        public const double PixelBudgetMs = 2d;

        /// <summary>Chunk rebuilds start only before three are done this frame.</summary>
        public const int ChunksPerFrame = 3;

        /// <summary>After the first chunk this frame no other chunk starts past 12 of 16.67 ms.</summary>
        public const double ChunkSliceMs = 12d;

        /// <summary>True for the biomes whose ground takes height mask color.</summary>
        public static bool Paints(int biome)
        {
            // Only exact single biome values pass; a combined mask such as SnowBiomes matches none
            // of these and paints nothing.
            return biome == Meadows
                || biome == Swamp
                || biome == BlackForest
                || biome == Plains;
        }

        /// <summary>Blends one owned ground mask pixel toward the green channel.</summary>
        public static void Paint(int biome, ref byte r, ref byte g, ref byte b, ref byte a, float amount)
        {
            // NaN, zero or negative amounts leave all four channels as they were.
            if (!Paints(biome) || float.IsNaN(amount) || amount <= 0f)
            {
                return;
            }

            // The cap keeps a quarter or more of the old colour; at 0.8 a pixel of 100 green
            // becomes 100*0.2+204 = 224.
            if (amount > MaskCap)
            {
                amount = MaskCap;
            }

            // Alpha fades by the same keep factor, so a painted pixel grows more transparent as it
            // turns green.
            float keep = 1f - amount;
            r = ToByte(r * keep);
            g = ToByte(g * keep + 255f * amount);
            b = ToByte(b * keep);
            a = ToByte(a * keep);
        }

        /// <summary>True only for the grass material.</summary>
        public static bool IsGrass(string name)
        {
            // Any name containing "grass" in any case counts, so "Grass_Forest" and "seagrass"
            // both match.
            return !string.IsNullOrEmpty(name) && name.IndexOf("grass", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>True for the flowers and blooms winter hides.</summary>
        public static bool HideBloom(string name, float amount)
        {
            // Below 0.2 winter is too light to hide anything, whatever the name.
            if (string.IsNullOrEmpty(name) || float.IsNaN(amount) || amount < 0.2f)
            {
                return false;
            }

            return name.IndexOf("flower", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("bloom", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>How many blades stay after winter trims them.</summary>
        public static int GrassCount(int original, float amount)
        {
            // Zero or negative counts and a missing winter pass through as given.
            if (original <= 0 || float.IsNaN(amount) || amount <= 0f)
            {
                return original;
            }

            if (amount > 1f)
            {
                amount = 1f;
            }

            // Full winter keeps 45 percent: 20 blades at amount 1 give round(9.0) = 9.
            int count = (int)Math.Round(original * (1d - 0.55 * amount));
            // A positive count never drops to zero, so one blade always survives.
            if (count < 1)
            {
                count = 1;
            }

            return count > original ? original : count;
        }

        /// <summary>The grass blade scale after winter shrinks it.</summary>
        public static float GrassScale(float original, float amount)
        {
            // A NaN scale comes back as NaN; only amount decides whether it shrinks.
            if (float.IsNaN(original) || float.IsNaN(amount) || amount <= 0f)
            {
                return original;
            }

            if (amount > 1f)
            {
                amount = 1f;
            }

            // At full winter the blade keeps 55 percent of its scale, e.g. 1.0 becomes 0.55.
            return original * (1f - 0.45f * amount);
        }

        /// <summary>The frost overlay step, one through four.</summary>
        public static int FrostStep(float amount)
        {
            if (float.IsNaN(amount) || amount <= 0f)
            {
                return 0;
            }

            if (amount > 1f)
            {
                amount = 1f;
            }

            // The small epsilon keeps exact quarters on their own step: 0.5 gives ceiling(1.9999)
            // = 2, not 3.
            int step = (int)Math.Ceiling(amount * FrostSteps - 0.0001);
            // Any positive amount, however tiny, yields at least step one.
            if (step < 1)
            {
                step = 1;
            }

            return step > FrostSteps ? FrostSteps : step;
        }

        /// <summary>The frost overlay strength for a step, zero through one.</summary>
        public static float FrostAmount(int step)
        {
            // Steps of zero or below give no frost; above four clamp to full strength 1.
            if (step <= 0)
            {
                return 0f;
            }

            if (step > FrostSteps)
            {
                step = FrostSteps;
            }

            // Step 3 gives 0.75.
            return (float)step / FrostSteps;
        }

        /// <summary>The chunks a frame may still rebuild, bounded by count and the slice.</summary>
        public static int NextChunk(int doneThisFrame, double elapsedMs, int remaining)
        {
            // Once three chunks are done this frame nothing more starts, whatever time is left.
            if (remaining <= 0 || doneThisFrame >= ChunksPerFrame)
            {
                return 0;
            }

            // The first chunk may run even when it would end late; after it the
            // slice is spent and the rest wait for the next frame.
            if (doneThisFrame > 0 && elapsedMs >= ChunkSliceMs)
            {
                return 0;
            }

            return 1;
        }

        /// <summary>Whether one more material scan fits this frame, bounded by the pixel budget.</summary>
        public static bool NextScan(int doneThisFrame, double elapsedMs, int remaining)
        {
            if (remaining <= 0)
            {
                return false;
            }

            // The first item of a frame always runs; after it the frame stops at the budget.
            return doneThisFrame <= 0 || elapsedMs < PixelBudgetMs;
        }

        /// <summary>Whitens an RGBA frost mask, leaving the alpha untouched.</summary>
        public static void Frost(byte[] rgba, float amount, bool leaves)
        {
            // Null, short or NaN input is left untouched; only whole four-byte pixels are read.
            if (rgba == null || rgba.Length < 4 || float.IsNaN(amount) || amount <= 0f)
            {
                return;
            }

            if (amount > 1f)
            {
                amount = 1f;
            }

            // A trailing partial pixel, e.g. the last 2 of 10 bytes, is skipped.
            int usable = rgba.Length - rgba.Length % 4;
            for (int index = 0; index < usable; index += 4)
            {
                byte alpha = rgba[index + 3];
                // Fully transparent pixels stay as they are so the mask shape does not grow.
                if (alpha == 0)
                {
                    continue;
                }

                float r = rgba[index] / 255f;
                float g = rgba[index + 1] / 255f;
                float b = rgba[index + 2] / 255f;
                if (leaves)
                {
                    DustLeaf(ref r, ref g, ref b, amount);
                }
                else
                {
                    // Ground frost reaches at most 90 percent of the way to the near-white target.
                    Whiten(ref r, ref g, ref b, amount * 0.9f, 0.91f, 0.95f, 0.98f);
                }

                rgba[index] = ToByte(r * 255f);
                rgba[index + 1] = ToByte(g * 255f);
                rgba[index + 2] = ToByte(b * 255f);
                rgba[index + 3] = alpha;
            }
        }

        private static void Whiten(ref float r, ref float g, ref float b, float blend, float targetR, float targetG, float targetB)
        {
            r += (targetR - r) * blend;
            g += (targetG - g) * blend;
            b += (targetB - b) * blend;
        }

        private static void DustLeaf(ref float r, ref float g, ref float b, float amount)
        {
            float maximum = r > g ? r : g;
            if (b > maximum)
            {
                maximum = b;
            }

            float minimum = r < g ? r : g;
            if (b < minimum)
            {
                minimum = b;
            }

            // Near-black pixels count as unsaturated so the division never runs on zero.
            float saturation = maximum <= 0.001f ? 0f : (maximum - minimum) / maximum;
            float luma = 0.2126f * r + 0.7152f * g + 0.0722f * b;
            // Only clearly green, saturated and bright enough pixels take the strong dust;
            // everything else is barely touched.
            bool green = g >= r + 0.05f && g >= b + 0.02f && saturation >= 0.28f && luma >= 0.22f && g >= 0.25f;
            if (green)
            {
                // Keep broad leaf shape while making vivid foliage less candy-like.
                float blend = amount * 0.48f;
                r += (0.93f - r) * blend;
                g += (0.96f - g) * blend;
                b += (0.90f - b) * blend;
                return;
            }

            // Non-green pixels move at most 10 percent toward the warm grey, and very dark ones
            // only 3.5 percent.
            float gentle = amount * 0.1f;
            if (luma < 0.18f)
            {
                gentle *= 0.35f;
            }

            r += (0.78f - r) * gentle;
            g += (0.74f - g) * gentle;
            b += (0.68f - b) * gentle;
        }

        /// <summary>
        /// Rounds and clamps to 0..255, so overshoot from a blend never wraps around.
        /// </summary>
        private static byte ToByte(float value)
        {
            if (value <= 0f)
            {
                return 0;
            }

            if (value >= 255f)
            {
                return 255;
            }

            return (byte)Math.Round(value);
        }
    }
}
