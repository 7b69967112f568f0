namespace ZalraRia.Solstice.Visuals {
    // The body-heat tendency meter: an eight-second rise over a four-second
    // fall. The controller keeps the level and hands this the tendency -
    // Partial for one warm clothes kind, Full for two or more, Zero while
    // sheltered or cold, while cooling food works, or with the setting or the
    // season's overheating off - and this type decides what a frame adds.
    public static class HeatMeter {
        public const float Partial = 0.4f;
        public const float FullSeconds = 8f;
        public const float ReliefSeconds = 4f;

        // At this screen width or wider the label keeps its normal size.
        public const float LabelWide = 1280f;
        public const float LabelMinPixels = 8f;
        public const float LabelSizeAtWide = 14f;

        // The label's font size: the normal size where it stays readable,
        // otherwise the size reaching the minimum pixels if it fits inside
        // the bar, and 0 (no label) when it does not.
        public static float LabelFontSize(float barHeight, float canvasScale, float screenWidth, float hudWidth) {
            // A screen width of 1 or less falls back to the HUD width.
            float width = screenWidth > 1f ? screenWidth : hudWidth;
            if (!float.IsNaN(width) && !float.IsInfinity(width) && width >= LabelWide) return LabelSizeAtWide;
            float scale = canvasScale;
            // A NaN scale, or one below 0.05, counts as 1.
            if (float.IsNaN(scale) || scale < 0.05f) scale = 1f;
            // At scale 0.6, 14 × 0.6 = 8.4 pixels, so the size stays 14. At 0.5, the size is 16,
            // which fits an 18-high bar (16 of room). At 0.4, the size is 20 and no label is
            // drawn.
            if (LabelSizeAtWide * scale >= LabelMinPixels) return LabelSizeAtWide;
            float size = LabelMinPixels / scale;
            float room = barHeight - 2f;
            return room >= 1f && size >= 1f && size <= room ? size : 0f;
        }

        // One warm clothes kind is Partial; two or more are Full.
        // Shelter and cooling food outrank both.
        public static float Target(bool settingOn, bool seasonOverheats,
                                   bool shelteredOrCold, int warmClothes, bool coolingFood) {
            // Any one of these gives 0 whatever the clothes count. A negative count also gives 0.
            if (!settingOn || !seasonOverheats || shelteredOrCold || coolingFood || warmClothes <= 0)
                return 0f;
            return warmClothes >= 2 ? 1f : Partial;
        }

        // Advances level toward target by seconds, at the rate the direction
        // demands, and never overshoots. Clamped against a negative or
        // non-finite level or target and a non-positive or non-finite time.
        public static float Advance(float current, float target, float seconds) {
            float Clamp01(float v) {
                if (float.IsNaN(v) || float.IsInfinity(v) || v < 0f) v = 0f;
                return v > 1f ? 1f : v;
            }
            current = Clamp01(current);
            target = Clamp01(target);
            // Equal level and target return the clamped level unchanged.
            if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds <= 0f || current == target)
                return current;
            // The level rises 0.125 per second and falls 0.25 per second. From 0 to 1 takes 8 s;
            // from 1 down to 0.4 takes 2.4 s.
            float rate = target > current ? 1f / FullSeconds : 1f / ReliefSeconds;
            float step = seconds * rate;
            // A long frame moves at most one full span, and the checks below stop at the target.
            if (step > 1f) step = 1f;
            if (target > current) {
                float raised = current + step;
                return raised > target ? target : raised;
            }
            float lowered = current - step;
            return lowered < target ? target : lowered;
        }
    }
}
