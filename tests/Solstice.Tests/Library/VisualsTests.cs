/*
 * Covers the visual math for snow and seasons: how snow cover thins grass, hides flowers and steps
 * frost, and how biome paint and frost rewrite pixel bytes. It also covers per-frame scan and
 * chunk budgets, colour tints, shader selection, HUD placement that avoids other boxes, and the
 * easing of the heat meter. All inputs are literals, so each expected number can be traced back
 * from its arguments.
 */
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Visuals;
using Xunit;

namespace Solstice.Tests.Library;

public class VisualsTests
{
    [Fact]
    public void SnowCoverThinsGrassAndStepsFrost()
    {
        // Full cover leaves 9 of 20 grass patches, a single patch is never thinned to zero, and no
        // cover keeps all 20.
        Assert.Equal(9, SeasonGround.GrassCount(20, 1f));
        Assert.Equal(1, SeasonGround.GrassCount(1, 1f));
        Assert.Equal(20, SeasonGround.GrassCount(20, 0f));
        // Full cover shrinks grass to 0.55 of its size.
        Assert.Equal(0.55f, SeasonGround.GrassScale(1f, 1f), 4);
        // Flowers hide at 0.3 cover but not at 0.1.
        Assert.True(SeasonGround.HideBloom("Flowers_meadow", 0.3f));
        Assert.False(SeasonGround.HideBloom("Flowers_meadow", 0.1f));
        // Frost moves in quarter steps, rounded up: 0.5 is step 2, any small positive cover is
        // already step 1, and step 3 maps back to 0.75.
        Assert.Equal(2, SeasonGround.FrostStep(0.5f));
        Assert.Equal(1, SeasonGround.FrostStep(0.0001f));
        Assert.Equal(0.75f, SeasonGround.FrostAmount(3));

        byte r = 100, g = 100, b = 100, a = 200;
        SeasonGround.Paint(SeasonGround.Meadows, ref r, ref g, ref b, ref a, 1f);
        // At full cover with the Meadows mask, all four channels are rewritten, alpha included.
        Assert.Equal((20, 224, 20, 40), (r, g, b, a));
        byte r2 = 100, g2 = 100, b2 = 100, a2 = 200;
        // A mask that matches no biome leaves the colour as it was.
        SeasonGround.Paint(64, ref r2, ref g2, ref b2, ref a2, 1f);
        Assert.Equal(100, g2);

        // Two RGBA pixels: an opaque green one and a fully transparent dark one.
        var pixels = new byte[] { 40, 160, 40, 255, 10, 10, 10, 0 };
        SeasonGround.Frost(pixels, 1f, false);
        // Frost lightens the opaque pixel and keeps its alpha, but skips the transparent one.
        Assert.True(pixels[0] > 150 && pixels[3] == 255);
        Assert.Equal(10, pixels[4]);
    }

    [Fact]
    public void FrameBudgetsLimitScanAndChunks()
    {
        // A zero budget allows no scan.
        Assert.False(SeasonGround.NextScan(0, 0, 0));
        Assert.True(SeasonGround.NextScan(0, 50, 3));
        // With the same 5 and 3, a value of 1.5 still allows another scan, while 2.0 stops it.
        Assert.True(SeasonGround.NextScan(5, 1.5, 3));
        Assert.False(SeasonGround.NextScan(5, 2.0, 3));
        // Chunk budgets return how many more chunks may run: 40 allows one from the start, 12
        // allows none, and starting from 3 with a limit of 2 allows none.
        Assert.Equal(1, SeasonGround.NextChunk(0, 40, 2));
        Assert.Equal(0, SeasonGround.NextChunk(1, 12, 2));
        Assert.Equal(0, SeasonGround.NextChunk(3, 0, 2));
    }

    [Fact]
    public void TintsIceAndSnowLevels()
    {
        // Fall warms grey leaves, raising red to 0.7 and lowering blue to 0.13.
        var fall = SeasonTint.Apply(TintChannel.Leaf, Season.Fall, new Rgb(0.5f, 0.5f, 0.5f), false);
        Assert.Equal(0.7f, fall.R, 3);
        Assert.Equal(0.13f, fall.B, 3);
        var shallow = SeasonTint.Apply(TintChannel.ShallowWater, Season.Summer, new Rgb(1, 1, 1), true);
        // Summer shallow water with the flag set moves each channel 0.55 of the way toward 0.45.
        Assert.Equal(1 + (0.45f - 1) * 0.55f, shallow.R, 3);
        // Winter shallow water without the flag is left untouched.
        Assert.Equal(1f, SeasonTint.Apply(TintChannel.ShallowWater, Season.Winter, new Rgb(1, 1, 1), false).R);
        // A calm ripple with the flag set is 1.3 times the input, so 40 becomes 52.
        Assert.Equal(52f, SeasonTint.CalmRipple(40f, true));
        // A level of 0.625 maps to 0.5 snow, and applying 0.9 at that level returns 0.9 unchanged.
        Assert.Equal(0.5f, SeasonTint.SnowLevel(0.625f), 3);
        Assert.Equal(0.9f, SeasonTint.SnowApply(0.9f, 0.625f), 3);
        var winter = SeasonTint.Apply(TintChannel.Grass, Season.Winter, new Rgb(0.2f, 0.8f, 0.2f), false);
        // Winter pulls green grass toward grey, leaving saturation below 0.2.
        Assert.True(SeasonTint.Saturation(winter) < 0.2f);
    }

    [Fact]
    public void SelectionPicksSurfaces()
    {
        // The target comes from the shader name, and the later flags only add targets to it.
        Assert.Equal(VisualTarget.Grass, SeasonVisualSelection.Select("Custom/Grass", "m", true, false, false));
        Assert.Equal(VisualTarget.Leaf | VisualTarget.Snow, SeasonVisualSelection.Select("Custom/Vegetation", "m", true, true, false));
        Assert.Equal(VisualTarget.Terrain, SeasonVisualSelection.Select("Custom/Heightmap", "m", true, false, false));
        Assert.Equal(VisualTarget.ShallowWater | VisualTarget.WaterRipple, SeasonVisualSelection.Select("Custom/Water", "m", true, true, true, false, true));
        // A creature shader gets no target even when the material is called grass.
        Assert.Equal(VisualTarget.None, SeasonVisualSelection.Select("Custom/Creature", "grass", true, true, false));
        // Grass cross materials on the grass shader take the frost texture and report leaves; bark
        // does not.
        Assert.True(SeasonVisualSelection.FrostTexture("Custom/Grass", "grasscross_forest", out bool leaves) && leaves);
        Assert.False(SeasonVisualSelection.FrostTexture("Custom/Vegetation", "beech_bark", out _));
    }

    [Fact]
    public void HudLayoutsKeepOffOtherBoxes()
    {
        var status = new HudBox(800, 10, 200, 40);
        // The plate is centred, (1920 - 188) / 2 giving 866, and sits 14 from the top when nothing
        // is above it.
        var plate = SeasonHudLayout.Place(1920, 188, 24, -1, default);
        Assert.Equal((866f, 14f), (plate.Left, plate.Top));
        // A reserved line at 50 and a status box whose bottom is at 50 both push the plate down to
        // 56, 6 below.
        Assert.Equal(56f, SeasonHudLayout.Place(1920, 188, 24, 50, default).Top);
        Assert.Equal(56f, SeasonHudLayout.Place(1920, 188, 24, -1, status).Top);

        var meter = HeatMeterLayout.Place(1920, 1080, plate, -1, default, default, default);
        // The meter sits 10 in from the plate's left and 6 below the plate's bottom at 38 (14 +
        // 24), which puts it at 44.
        Assert.Equal((876f, 44f), (meter.Left, meter.Top));
        var beside = HeatMeterLayout.Place(1920, 1080, plate, -1, default, new HudBox(870, 40, 100, 30), default);
        // A box whose right edge is at 970 pushes the meter beside it, again with a gap of 6.
        Assert.Equal(976f, beside.Left);
        // When the blocking box fills the whole 50-high screen, there is no room and the meter is
        // hidden.
        Assert.False(HeatMeterLayout.Place(1920, 50, plate, -1, default, default, new HudBox(0, 0, 1920, 50)).Shown);
        var union = HeatMeterLayout.Union(new HudBox(0, 0, 10, 10), new HudBox(20, 5, 10, 10));
        // The union spans from (0,0) to (30,15).
        Assert.Equal((30f, 15f), (union.Width, union.Height));
        // The union of two empty boxes is empty and not shown.
        Assert.False(HeatMeterLayout.Union(default, default).Shown);
    }

    [Fact]
    public void HeatMeterRisesSlowlyAndFallsFast()
    {
        // Two warm items fill the meter, one gives the partial level, and the third flag empties
        // it.
        Assert.Equal(1f, HeatMeter.Target(true, true, false, 2, false));
        Assert.Equal(HeatMeter.Partial, HeatMeter.Target(true, true, false, 1, false));
        Assert.Equal(0f, HeatMeter.Target(true, true, true, 2, false));
        // The meter rises by 0.125 per second and falls by 0.25, so it drops twice as fast as it
        // rises.
        Assert.Equal(0.125f, HeatMeter.Advance(0, 1, 1));
        Assert.Equal(0.75f, HeatMeter.Advance(1, 0, 1));
        // A long step stops at the target rather than passing it.
        Assert.Equal(0.4f, HeatMeter.Advance(0, 0.4f, 30));
        // The label size depends on scale and width: 14 at 1280 and 16 at 800, while a scale of
        // 0.4 gives 0.
        Assert.Equal(14f, HeatMeter.LabelFontSize(18, 0.5f, 1280, 0));
        Assert.Equal(16f, HeatMeter.LabelFontSize(18, 0.5f, 800, 0));
        Assert.Equal(0f, HeatMeter.LabelFontSize(18, 0.4f, 800, 0));
        // Text must be rebuilt when the fifth and sixth values differ, but not when they match.
        Assert.True(SeasonRebuild.Text(true, "a", "a", 1, 2, 10, 10));
        Assert.False(SeasonRebuild.Text(true, "a", "a", 1, 1, 10, 10));
    }
}
