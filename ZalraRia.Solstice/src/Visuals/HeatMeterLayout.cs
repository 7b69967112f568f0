using System;

namespace ZalraRia.Solstice.Visuals {
    // The heat meter's boxes: the bounding union of two boxes, and a
    // placement that avoids the other HUD elements.
    public static class HeatMeterLayout {
        // 168 by 18 pixel units.
        public const float Width = 168f;
        public const float Height = 18f;

        // The bounding union of two boxes; a hidden box contributes nothing,
        // so an all-hidden pair is the empty box.
        public static HudBox Union(HudBox a, HudBox b) {
            // When both boxes are hidden, b is returned, so the result is hidden too.
            if (!a.Shown) return b;
            if (!b.Shown) return a;
            float left = a.Left < b.Left ? a.Left : b.Left;
            float top = a.Top < b.Top ? a.Top : b.Top;
            float right = a.Right > b.Right ? a.Right : b.Right;
            float bottom = a.Bottom > b.Bottom ? a.Bottom : b.Bottom;
            return new HudBox(left, top, right - left, bottom - top);
        }

        // Where the meter sits in a HUD of the given size: below the element
        // above and the occupied area, below the status column when it would
        // cover it, beside the notices, and in a strip one margin above the
        // hotbar when it would cover that. A placement that still collides
        // hides the meter for that pass rather than drawing where another
        // element belongs. parentWidth is the HUD's own space; 0 leaves the
        // width unclamped.
        public static HudBox Place(float parentWidth, float parentHeight,
                                   HudBox above, float occupiedBottom,
                                   HudBox status, HudBox notices, HudBox hotbar) {
            float width = Width;
            float height = Height;
            // Width is clamped to the parent; height is never clamped.
            if (parentWidth > 0f && width > parentWidth) width = parentWidth;
            float left = SeasonHudLayout.Left(parentWidth, width);
            const float margin = 6f;
            const float indicatorPad = 6f;
            const float loadedWeatherBottom = 14f;

            float top = loadedWeatherBottom;
            // The meter sits below whatever is above it and the occupied area.
            float indicatorFloor = above.Shown ? above.Bottom + indicatorPad : top;
            // A negative occupiedBottom means there is no occupied area.
            float occupiedFloor = occupiedBottom >= 0f ? occupiedBottom + indicatorPad : top;
            float reservedFloor = indicatorFloor > occupiedFloor ? indicatorFloor : occupiedFloor;
            // The meter starts no higher than 14 units.
            top = reservedFloor > loadedWeatherBottom ? reservedFloor : loadedWeatherBottom;
            // One step below the status column. It is not rechecked here; the final test below
            // catches a remaining overlap.
            if (Hits(left, top, width, height, status)) top = status.Bottom + margin;
            // Notices only move the meter sideways, never down.
            Shift(ref left, top, width, height, notices, parentWidth);
            if (Hits(left, top, width, height, hotbar)) {
                // The strip one margin above the hotbar.
                float strip = hotbar.Top - margin - height;
                // The strip is taken only when it clears the hotbar, the element above and the
                // status column. Notices are left to the final test.
                if (strip >= 0f && !Hits(left, strip, width, height, hotbar)
                    && !Hits(left, strip, width, height, above)
                    && !Hits(left, strip, width, height, status)) {
                    top = strip;
                }
            }
            // Clamping to the parent height can move the meter back onto another element, which
            // the tests below then hide.
            if (parentHeight > 0f && top + height > parentHeight) top = parentHeight - height;
            if (top < 0f) top = 0f;
            // The default box is the hidden result. The meter is never placed above the occupied
            // area, even via the strip or the clamp.
            if (occupiedBottom >= 0f && top < occupiedBottom) return default;
            if (Hits(left, top, width, height, above) || Hits(left, top, width, height, status)
                || Hits(left, top, width, height, notices) || Hits(left, top, width, height, hotbar)) {
                return default;
            }
            return new HudBox(left, top, width, height);
        }

        private static void Shift(ref float left, float top, float width, float height,
                                  HudBox block, float parentWidth) {
            if (!Hits(left, top, width, height, block)) return;
            // Move right of the block when that fits and is clear, unless the
            // left side fits and the block is not left of the meter.
            float toLeft = block.Left - SeasonHudLayout.Gap - width;
            // The same 6-unit gap on either side of the block.
            float toRight = block.Right + SeasonHudLayout.Gap;
            bool leftFits = toLeft >= 0f && !Hits(toLeft, top, width, height, block);
            if ((parentWidth <= 0f || toRight + width <= parentWidth)
                && !Hits(toRight, top, width, height, block)) {
                // Right is preferred when it fits, unless only left fits and the block is not left
                // of the meter.
                if (!leftFits || block.Left < left) { left = toRight; return; }
            }
            // If neither side fits, left is unchanged and the final test in Place hides the meter.
            if (leftFits) left = toLeft;
        }

        private static bool Hits(float left, float top, float width, float height, HudBox other) =>
            SeasonHudLayout.Overlaps(left, top, width, height, other);
    }
}
