namespace ZalraRia.Solstice.Visuals
{
    /// <summary>A visible rectangle inside one HUD parent.</summary>
    public readonly struct HudBox
    {
        /// <summary>A hidden item uses zero width.</summary>
        public HudBox(float left, float top, float width, float height)
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        /// <summary>The horizontal origin inside the parent.</summary>
        public float Left { get; }

        /// <summary>The vertical origin inside the parent.</summary>
        public float Top { get; }

        /// <summary>The visible width, zero when absent.</summary>
        public float Width { get; }

        /// <summary>The visible height, zero when absent.</summary>
        public float Height { get; }

        /// <summary>The exclusive right edge.</summary>
        public float Right
        {
            get { return Left + Width; }
        }

        /// <summary>The exclusive bottom edge.</summary>
        public float Bottom
        {
            get { return Top + Height; }
        }

        /// <summary>True when the item participates in layout.</summary>
        public bool Shown
        {
            get { return Width > 0f && Height > 0f; }
        }
    }

    /// <summary>Slides the season chip below the status stack.</summary>
    public static class SeasonHudLayout
    {
        /// <summary>The clear space between stacked items.</summary>
        public const float Gap = 6f;

        /// <summary>The first free line when nothing else is up.</summary>
        public const float TopGap = 14f;

        /// <summary>The default chip width before layout fits a rebuilt text width.</summary>
        public const float ChipWidth = 188f;

        /// <summary>The default chip height before layout fits the rebuilt text height.</summary>
        public const float ChipHeight = 24f;

        /// <summary>Measures the chip origin when the parent is centered.</summary>
        public static float Left(float parentWidth, float chipWidth)
        {
            if (parentWidth > 0f && chipWidth > parentWidth)
            {
                chipWidth = parentWidth;
            }

            // A parent no wider than the chip puts the chip at zero; 400 wide with a 188 chip
            // gives (400-188)/2 = 106.
            return parentWidth > chipWidth ? (parentWidth - chipWidth) * 0.5f : 0f;
        }

        /// <summary>Places the chip below whatever currently occupies the stack.</summary>
        public static HudBox Place(float parentWidth, float chipWidth, float chipHeight, float occupiedBottom, HudBox status)
        {
            // Widths or heights under one pixel fall back to the defaults rather than hiding the
            // chip.
            if (chipWidth < 1f)
            {
                chipWidth = ChipWidth;
            }

            if (chipHeight < 1f)
            {
                chipHeight = ChipHeight;
            }

            if (parentWidth > 0f && chipWidth > parentWidth)
            {
                chipWidth = parentWidth;
            }

            float left = Left(parentWidth, chipWidth);
            float top = TopGap;
            // A negative occupied bottom means nothing is stacked, so the chip stays at the top
            // gap.
            if (occupiedBottom >= 0f && top < occupiedBottom + Gap)
            {
                top = occupiedBottom + Gap;
            }

            // The status box is checked after the stack, so the chip drops below it only when they
            // actually touch.
            if (Overlaps(left, top, chipWidth, chipHeight, status))
            {
                top = status.Bottom + Gap;
            }

            return new HudBox(left, top, chipWidth, chipHeight);
        }

        /// <summary>Reports whether the chip falls onto another box.</summary>
        public static bool Overlaps(float left, float top, float width, float height, HudBox other)
        {
            // A hidden box or an empty chip never collides.
            if (!other.Shown || width <= 0f || height <= 0f)
            {
                return false;
            }

            // Edges are exclusive, so boxes that only meet at a border do not overlap.
            return left < other.Right
                && left + width > other.Left
                && top < other.Bottom
                && top + height > other.Top;
        }
    }
}
