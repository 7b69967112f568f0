/*
 * Checks the seasonal look through text dumps of materials, the minimap, terrain chunks and
 * clutter. World tint, snow level and water settings follow the calendar and are put back when the
 * local player is gone or when the visual settings are switched off. Winter snow shows in the
 * chunk colours, in the clutter amount and scale, and in frost textures that swap into the
 * materials and then leave as the season ends.
 */
using Xunit;

namespace Solstice.Tests.Runtime;

public class LookJobTests
{
    [Fact]
    public void WorldTintFollowsTheSeasonAndIsRestored()
    {
        using var run = new HostRun();
        // In spring the meadow grass and the terrain are tinted, while the creature material keeps
        // its own colour.
        string spring = run.Run("materials");
        Assert.Contains("grass_meadows (Custom/Grass): _Color RGBA(0.360, 0.784, 0.258, 1.000)", spring);
        Assert.Contains("terrain (Custom/Heightmap): _Color RGBA(0.582, 0.630, 0.475, 1.000)", spring);
        Assert.Contains("grass_troll (Custom/Creature): _Color RGBA(0.300, 0.500, 0.600, 1.000)", spring);
        // The player is gone for a while, as between a death and the respawn: the colours go back, then return.
        Player player = Player.m_localPlayer;
        // Clearing the local player brings the base grass colour back after one wait, and
        // restoring the player brings the tint back.
        Player.m_localPlayer = null;
        Assert.Contains("grass_meadows (Custom/Grass): _Color RGBA(0.400, 0.700, 0.300, 1.000)", run.Run("wait 1", "materials"));
        Player.m_localPlayer = player;
        Assert.Contains("grass_meadows (Custom/Grass): _Color RGBA(0.360, 0.784, 0.258, 1.000)", run.Run("wait 1", "materials"));
        // The skip moves into winter, and snow level 0.467 then appears on vegetation and on
        // building pieces alike.
        run.Run("skip 35", "wait 10");
        string winter = run.Run("materials");
        Assert.Contains("beech_leaf (Custom/Vegetation): _Color RGBA(0.500, 0.800, 0.400, 1.000), _SnowLevel 0.467", winter);
        Assert.Contains("woodwall (Custom/Piece): _SnowLevel 0.467", winter);
        Assert.Contains("water (Custom/Water): _ColorBottomShallow RGBA(0.338, 0.577, 0.665, 0.600), _ColorTop RGBA(0.219, 0.416, 0.536, 1.000), _FoamColor RGBA(0.765, 0.822, 0.870, 1.000), _RippleDistance 14.5", winter);
        // With the three visual settings off, grass goes back to its base colour, snow level to
        // 0.1 and ripple distance to 10.
        run.Run("set Visuals.Frozen Water = false", "set Visuals.World Tint = false", "set Visuals.Snow Cover = false", "wait 2");
        string off = run.Run("materials");
        Assert.Contains("grass_meadows (Custom/Grass): _Color RGBA(0.400, 0.700, 0.300, 1.000)", off);
        Assert.Contains("beech_leaf (Custom/Vegetation): _Color RGBA(0.500, 0.800, 0.400, 1.000), _SnowLevel 0.1", off);
        Assert.Contains("_RippleDistance 10", off);
    }

    [Fact]
    public void MinimapTakesTheSeasonsTint()
    {
        using var run = new HostRun();
        Assert.Contains("small map RGBA(0.930, 1.000, 0.920, 1.000), large map RGBA(0.930, 1.000, 0.920, 1.000)", run.Run("map"));
        run.Run("set Cheats.Season Override = Winter");
        // In winter the minimap turns a cool blue, and turning the tint off leaves both maps pure
        // white.
        Assert.Contains("small map RGBA(0.893, 0.919, 0.971, 1.000)", run.Run("map"));
        run.Run("set Visuals.Minimap Tint = false");
        Assert.Contains("small map RGBA(1.000, 1.000, 1.000, 1.000), large map RGBA(1.000, 1.000, 1.000, 1.000)", run.Run("map"));
    }

    [Fact]
    public void SnowCoversTheLowlandsInWinterAndLeavesWithIt()
    {
        using var run = new HostRun();
        // Deep winter after the skip and 60 waits: lowland chunks carry snow in their colour
        // channels, and mountain chunks stay as they are.
        run.Run("skip 35", "wait 60");
        string chunks = run.Run("chunks");
        Assert.Contains("chunk_meadows: Meadows RGBA(0, 153, 0, 0), BlackForest RGBA(0, 153, 0, 102), Plains RGBA(0, 153, 0, 51), Swamp RGBA(0, 153, 102, 102)", chunks);
        Assert.Contains("chunk_mountain: Mountain RGBA(255, 0, 0, 255), Mountain RGBA(255, 0, 0, 255)", chunks);
        string clutter = run.Run("clutter");
        // Meadow grass drops from 20 to 13 and shrinks, flowers are switched off, and mountain
        // grass is left unchanged.
        Assert.Contains("grass meadows: on, amount 13, scale 0.73..0.876", clutter);
        Assert.Contains("Flowers_meadow: off", clutter);
        Assert.Contains("grass mountain: on, amount 10, scale 1..1", clutter);
        string textures = run.Run("materials");
        // The SolsticeFrost textures replace the grass main textures, while bark keeps its own
        // texture.
        Assert.Contains("grass_meadows (Custom/Grass): _Color RGBA(0.400, 0.700, 0.300, 1.000), _MainTex SolsticeFrost 8x8 pixel RGBA(179, 212, 185, 255)", textures);
        Assert.Contains("_MainTex SolsticeFrost 8x8 pixel RGBA(137, 197, 121, 255)", textures);
        Assert.Contains("_MainTex beech_bark_d", textures);

        // Leaving winter restores the chunk colours, the grass amount and scale, and the original
        // grass texture.
        run.Run("skip 6", "wait 5");
        Assert.Contains("chunk_meadows: Meadows RGBA(0, 0, 0, 0), BlackForest RGBA(0, 0, 0, 255)", run.Run("chunks"));
        Assert.Contains("grass meadows: on, amount 20, scale 1..1.2", run.Run("clutter"));
        Assert.Contains("_MainTex grass_meadows_d 8x8 pixel RGBA(70, 150, 50, 255)", run.Run("materials"));
    }
}
