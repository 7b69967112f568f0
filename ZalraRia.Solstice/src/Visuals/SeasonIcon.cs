/*
 * Builds 32 by 32 RGBA glyphs in fresh byte arrays, with four bytes per pixel in row-major order
 * and every pixel starting transparent. Each public draw method paints one shape through the shape
 * helpers, which all end in Plot, and then runs Outline, which rings every filled area with a
 * one-pixel charcoal edge. Later Plot calls overwrite earlier ones, so the order of the fills
 * inside a shape decides which colour wins where they overlap. IsPalette lets a caller check that
 * an opaque pixel uses one of the four colours the drawing code writes.
 */
namespace ZalraRia.Solstice.Visuals
{
    using ZalraRia.Solstice.Calendar;

    /// <summary>Draws the 32 square pixel glyphs for the season HUD and map pins.</summary>
    public static class SeasonIcon
    {
        /// <summary>The glyph edge length in pixels.</summary>
        public const int Size = 32;

        /// <summary>Amber fill, or the night heat fill.</summary>
        public const byte AmberR = 217;

        /// <summary>Amber fill, or the night heat fill.</summary>
        public const byte AmberG = 148;

        /// <summary>Amber fill, or the night heat fill.</summary>
        public const byte AmberB = 54;

        /// <summary>Brass body of the night heat glyph.</summary>
        public const byte BrassR = 168;

        /// <summary>Brass body of the night heat glyph.</summary>
        public const byte BrassG = 121;

        /// <summary>Brass body of the night heat glyph.</summary>
        public const byte BrassB = 56;

        /// <summary>Cream bright part.</summary>
        public const byte CreamR = 226;

        /// <summary>Cream bright part.</summary>
        public const byte CreamG = 208;

        /// <summary>Cream bright part.</summary>
        public const byte CreamB = 168;

        /// <summary>The dark edge around every glyph.</summary>
        public const byte CharcoalR = 38;

        /// <summary>The dark edge around every glyph.</summary>
        public const byte CharcoalG = 37;

        /// <summary>The dark edge around every glyph.</summary>
        public const byte CharcoalB = 34;

        /// <summary>Builds the night heat glyph, a flame with a darker brass body.</summary>
        public static byte[] DrawHeat()
        {
            // The new array is all zero, so every pixel starts with alpha 0, which is how Outline
            // tells background from shape.
            byte[] pixels = new byte[Size * Size * 4];
            Flame(pixels);
            Outline(pixels);
            return pixels;
        }

        /// <summary>Builds the fixed color glyph for a named season.</summary>
        public static byte[] Draw(Season season)
        {
            byte[] pixels = new byte[Size * Size * 4];
            // Any value other than Spring, Summer or Fall falls to the default branch and draws
            // the crystal, including Winter and any undefined enum value.
            switch (season)
            {
                case Season.Spring:
                    Sprout(pixels);
                    break;
                case Season.Summer:
                    Sun(pixels);
                    break;
                case Season.Fall:
                    Leaf(pixels);
                    break;
                default:
                    Crystal(pixels);
                    break;
            }

            // Outline runs after the shape so that it edges the final fill and not a partial one.
            Outline(pixels);
            return pixels;
        }

        /// <summary>True for the only four fills this glyph set may use.</summary>
        public static bool IsPalette(byte r, byte g, byte b)
        {
            // Only the three colour bytes are compared; a transparent background pixel reads as
            // 0,0,0 and returns false here.
            return (r == AmberR && g == AmberG && b == AmberB)
                || (r == BrassR && g == BrassG && b == BrassB)
                || (r == CreamR && g == CreamG && b == CreamB)
                || (r == CharcoalR && g == CharcoalG && b == CharcoalB);
        }

        /// <summary>
        /// Each row from 4 to 27 is a horizontal run of FlameHalf(y - 4) pixels on each side of a
        /// centre column; for example row 8 has rise 4 and half 7, so it spans x 9 to 23, fifteen
        /// pixels.
        /// </summary>
        private static void Flame(byte[] pixels)
        {
            for (int y = 4; y <= 27; y++)
            {
                int rise = y - 4;
                int half = FlameHalf(rise);
                // From row 18 on, the centre moves one column right, which shifts the narrow end
                // of the flame off the middle.
                int centre = y >= 18 ? 17 : 16;
                for (int x = centre - half; x <= centre + half; x++)
                {
                    int distance = x - centre;
                    if (distance < 0)
                    {
                        distance = -distance;
                    }

                    // The core spans rows 6 to 16, reaching 2 columns from the centre through row
                    // 12 and 1 column after it; it is cream in rows 6 to 11 and brass in rows 12
                    // to 16, and everything else is amber. Row 10, for instance, gets cream at x
                    // 14 to 18.
                    bool core = y >= 6 && y <= 16 && distance <= (y <= 12 ? 2 : 1);
                    if (core && y <= 11)
                    {
                        Plot(pixels, x, y, CreamR, CreamG, CreamB);
                    }
                    else if (core)
                    {
                        Plot(pixels, x, y, BrassR, BrassG, BrassB);
                    }
                    else
                    {
                        Plot(pixels, x, y, AmberR, AmberG, AmberB);
                    }
                }
            }

            // Drawn after the body, this two-column stripe overwrites the body at x 10 and 11
            // where the body reaches them (row 8 spans x 9 to 23) and adds pixels outside it where
            // the body is narrower (row 5 spans only x 12 to 20).
            for (int y = 5; y <= 11; y++)
            {
                Plot(pixels, 11, y, AmberR, AmberG, AmberB);
                Plot(pixels, 10, y, BrassR, BrassG, BrassB);
            }
        }

        /// <summary>
        /// The half-width grows from 3 to 7 by rise 4 and shrinks back to 1 over rises 19 to 22;
        /// any rise of 23 or more gets 0, so the last row, y 27, is a single pixel.
        /// </summary>
        private static int FlameHalf(int rise)
        {
            switch (rise)
            {
                case 0:
                    return 3;
                case 1:
                    return 4;
                case 2:
                    return 5;
                case 3:
                    return 6;
                case 4:
                    return 7;
                case 5:
                    return 7;
                case 6:
                    return 6;
                case 7:
                    return 6;
                case 8:
                    return 5;
                case 9:
                    return 5;
                case 10:
                    return 4;
                case 11:
                    return 4;
                case 12:
                    return 3;
                case 13:
                    return 3;
                case 14:
                    return 3;
                case 15:
                    return 2;
                case 16:
                    return 2;
                case 17:
                    return 2;
                case 18:
                    return 2;
                case 19:
                    return 1;
                case 20:
                    return 1;
                case 21:
                    return 1;
                case 22:
                    return 1;
                default:
                    return 0;
            }
        }

        private static void Sun(byte[] pixels)
        {
            // The eight direction pairs cover the four axes and the four diagonals.
            int[] dx = { 1, 1, 0, -1, -1, -1, 0, 1 };
            int[] dy = { 0, 1, 1, 1, 0, -1, -1, -1 };
            for (int ray = 0; ray < 8; ray++)
            {
                // Each ray covers 9 to 13 steps from the centre: ray 0 covers x 25 to 29 on row 16
                // and ray 1 covers (25,25) to (29,29), so every ray pixel stays inside 0 to 31.
                for (int distance = 9; distance <= 13; distance++)
                {
                    Plot(pixels, 16 + dx[ray] * distance, 16 + dy[ray] * distance, BrassR, BrassG, BrassB);
                }
            }

            // The amber disc is drawn after the rays and the cream disc on top of it. Axis rays
            // start at distance 9, so on row 16 column 24 stays empty between the disc edge at 23
            // and the ray at 25, and Outline fills that gap with charcoal.
            Disc(pixels, 16, 16, 7, AmberR, AmberG, AmberB);
            Disc(pixels, 16, 16, 3, CreamR, CreamG, CreamB);
        }

        private static void Sprout(byte[] pixels)
        {
            // The stem is two columns wide, x 15 and 16, on rows 2 to 14.
            for (int y = 2; y <= 14; y++)
            {
                Plot(pixels, 15, y, CreamR, CreamG, CreamB);
                Plot(pixels, 16, y, CreamR, CreamG, CreamB);
            }

            // The amber ellipse spans x 3 to 15 on rows 12 to 20 and the brass one spans x 16 to
            // 28 on rows 13 to 21. On the stem rows 12 to 14 both are still too narrow to reach
            // the stem columns; at row 14 the amber one only reaches x 14.
            Ellipse(pixels, 9, 16, 6, 4, AmberR, AmberG, AmberB);
            Ellipse(pixels, 22, 17, 6, 4, BrassR, BrassG, BrassB);
            // The cream disc is drawn last, so it overwrites the brass ellipse where they overlap,
            // on x 14 to 18 and rows 19 to 23.
            Disc(pixels, 16, 21, 2, CreamR, CreamG, CreamB);
        }

        private static void Leaf(byte[] pixels)
        {
            for (int y = 8; y <= 26; y++)
            {
                // Integer division sets the half-width: it peaks at 9 on row 18 (x 7 to 25); row 8
                // gives 9 - 90/10 = 0, which is raised to 1, and row 26 gives 9 - 72/10 = 2, so
                // the bottom tip is wider than the top.
                int half = 9 - Abs(y - 18) * 9 / 10;
                if (half < 1)
                {
                    half = 1;
                }

                for (int x = 16 - half; x <= 16 + half; x++)
                {
                    Plot(pixels, x, y, AmberR, AmberG, AmberB);
                }
            }

            // The cream midrib is drawn over the centre column of the amber body.
            for (int y = 8; y <= 26; y++)
            {
                Plot(pixels, 16, y, CreamR, CreamG, CreamB);
            }

            // The brass stalk comes last, so at (16,8), where it meets the midrib, the pixel ends
            // up brass.
            for (int y = 2; y <= 8; y++)
            {
                Plot(pixels, 16, y, BrassR, BrassG, BrassB);
            }
        }

        private static void Crystal(byte[] pixels)
        {
            // The cream cross runs along row 16 and column 16 from 4 to 28.
            for (int offset = 4; offset <= 28; offset++)
            {
                Plot(pixels, offset, 16, CreamR, CreamG, CreamB);
                Plot(pixels, 16, offset, CreamR, CreamG, CreamB);
            }

            // The brass diagonals run from 8 to 24; starting at step 1 keeps them off the centre
            // pixel.
            for (int step = 1; step <= 8; step++)
            {
                Plot(pixels, 16 + step, 16 + step, BrassR, BrassG, BrassB);
                Plot(pixels, 16 - step, 16 + step, BrassR, BrassG, BrassB);
                Plot(pixels, 16 + step, 16 - step, BrassR, BrassG, BrassB);
                Plot(pixels, 16 - step, 16 - step, BrassR, BrassG, BrassB);
            }

            // The brass disc of radius 2 overwrites the cream cross around the centre.
            Disc(pixels, 16, 16, 2, BrassR, BrassG, BrassB);
        }

        private static void Outline(byte[] pixels)
        {
            // Neighbours are read from a snapshot taken before any outline pixel is drawn. Reading
            // the live array instead would make a charcoal pixel just plotted at x count as filled
            // when x + 1 is tested, and the outline would run on across the rest of the row.
            byte[] source = new byte[pixels.Length];
            System.Buffer.BlockCopy(pixels, 0, source, 0, pixels.Length);
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    if (Alpha(source, x, y) != 0)
                    {
                        continue;
                    }

                    // Only the four side neighbours count, so a pixel that touches the shape only
                    // diagonally stays transparent.
                    if (Alpha(source, x - 1, y) != 0 || Alpha(source, x + 1, y) != 0
                        || Alpha(source, x, y - 1) != 0 || Alpha(source, x, y + 1) != 0)
                    {
                        Plot(pixels, x, y, CharcoalR, CharcoalG, CharcoalB);
                    }
                }
            }
        }

        private static int Alpha(byte[] pixels, int x, int y)
        {
            // Coordinates off the glyph read as transparent, so border pixels can be tested
            // without index errors and no outline is drawn past the edge.
            if (x < 0 || y < 0 || x >= Size || y >= Size)
            {
                return 0;
            }

            // Pixel (x,y) starts at byte (y * 32 + x) * 4 and its alpha is the fourth byte, so
            // (1,0) keeps its alpha at index 7.
            return pixels[(y * Size + x) * 4 + 3];
        }

        private static void Disc(byte[] pixels, int cx, int cy, int radius, byte r, byte g, byte b)
        {
            // Squared distances are compared, with no square root: radius 3 gives a limit of 9,
            // which includes (2,2) because 8 <= 9 and excludes (3,1) because 10 > 9.
            int limit = radius * radius;
            for (int y = cy - radius; y <= cy + radius; y++)
            {
                for (int x = cx - radius; x <= cx + radius; x++)
                {
                    int dx = x - cx;
                    int dy = y - cy;
                    if (dx * dx + dy * dy <= limit)
                    {
                        Plot(pixels, x, y, r, g, b);
                    }
                }
            }
        }

        private static void Ellipse(byte[] pixels, int cx, int cy, int rx, int ry, byte r, byte g, byte b)
        {
            // A zero or negative radius draws nothing.
            if (rx < 1 || ry < 1)
            {
                return;
            }

            // This is the ellipse test dx²/rx² + dy²/ry² <= 1 multiplied through by rx²·ry² to
            // stay in integers; with rx 6 and ry 4, the point (6,0) gives 36·16 = 576 <= 576 and
            // is drawn.
            int horizontal = rx * rx;
            int vertical = ry * ry;
            for (int y = cy - ry; y <= cy + ry; y++)
            {
                for (int x = cx - rx; x <= cx + rx; x++)
                {
                    int dx = x - cx;
                    int dy = y - cy;
                    if (dx * dx * vertical + dy * dy * horizontal <= horizontal * vertical)
                    {
                        Plot(pixels, x, y, r, g, b);
                    }
                }
            }
        }

        private static void Plot(byte[] pixels, int x, int y, byte r, byte g, byte b)
        {
            // Points off the glyph are silently dropped, so a shape may extend past the edge.
            if (x < 0 || y < 0 || x >= Size || y >= Size)
            {
                return;
            }

            int index = (y * Size + x) * 4;
            pixels[index] = r;
            pixels[index + 1] = g;
            pixels[index + 2] = b;
            // Every plotted pixel becomes fully opaque, whatever it held before.
            pixels[index + 3] = 255;
        }

        private static int Abs(int value)
        {
            return value < 0 ? -value : value;
        }
    }
}
