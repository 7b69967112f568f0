/*
 * Drives a HostRun through text commands that change settings, move time, place objects or query
 * state, and asserts on the text each command returns. Each test owns its run through a using
 * declaration, so the run is disposed when the test ends. The tests cover how crops freeze and
 * perish, the places and heat that spare them, the pace lines shown on hover, growth and fuel
 * spans in each season, and the player drains that differ between open ground and interior.
 */
using Xunit;

namespace Solstice.Tests.Runtime;

public class FarmJobTests
{
    /// <summary>
    /// Returns a run already forced into winter, with perishing allowed from day 1 and six waits
    /// already taken; the caller must dispose it.
    /// </summary>
    private static HostRun Winter()
    {
        var run = new HostRun();
        run.Run("set Cheats.Season Override = Winter", "set Protection.Perish From Day = 1", "wait 6");
        return run;
    }

    [Fact]
    public void ControlledCropFreezesThenPerishesWithItsHarvest()
    {
        using var run = Winter();
        // A zero winter harvest chance removes the random harvest path, so the assertions below
        // see only the freeze-then-perish path.
        run.Run("set Protection.Winter Harvest Chance = 0");
        Assert.Contains("| Freezing: 11", run.Run("farm crop"));
        Assert.Contains("Frost resistant: survives the winter", run.Run("farm hardy"));
        // After 125 waits the crop has been picked and leaves two turnips and one seed pack on the
        // ground.
        run.Run("wait 125");
        Assert.Contains("crop at open: picked, freeze 0, dropped [Turnip x1, Turnip x1, TurnipSeeds x1]", run.Run("farm crop"));
        // Five more waits must not add drops: the same three-item list is expected, so the drop
        // happens only once.
        run.Run("wait 5");
        Assert.Contains("dropped [Turnip x1, Turnip x1, TurnipSeeds x1]; hover: Pickable_Turnip\n", run.Run("farm crop"));
    }

    [Fact]
    public void ProtectedPlacesAndHeatSpareTheCrop()
    {
        using var run = Winter();
        foreach (string place in new[] { "interior", "shield", "mountain", "ashlands" })
        {
            // Freeze Seconds is cut to 5 and the run waits 8, so an unprotected crop would freeze;
            // each place must still leave it ripe with nothing dropped.
            run.Run("place crop " + place, "set Protection.Freeze Seconds = 5", "wait 8");
            Assert.Contains("crop at " + place + ": ripe, freeze 0, dropped []; hover: Pickable_Turnip | [E] Pick\n", run.Run("farm crop"));
        }
        run.Run("place crop heat", "wait 3");
        Assert.Contains("Kept warm by a fire", run.Run("farm crop"));
        // Once heat no longer protects, the crop can end either picked or ripe with a survived
        // note, so the regex accepts both outcomes.
        run.Run("set Protection.Heat Protects Crops = false", "wait 8");
        Assert.Matches("crop at heat: (picked|ripe, freeze 0, .*Survived this winter)", run.Run("farm crop"));
    }

    [Fact]
    public void PaceLinesShowOnPlantsAndHives()
    {
        using var run = new HostRun();
        Assert.Contains("hover: piece_beehive (honey 0 / 4) | Spring slows this: 10 days of the season left", run.Run("farm beehive"));
        // A fresh run starts in spring, where the hive gets a pace line and the plant gets none.
        Assert.DoesNotContain("this:", run.Run("farm plant"));
        // Skipping 32 moves the calendar into winter, and the plant's line then reports the winter
        // pause.
        run.Run("skip 32");
        Assert.Contains("sapling_turnip (TooCold, grown) | Winter pauses this: 8 days of the season left", run.Run("farm plant"));
    }

    [Fact]
    public void SpansScaleWithTheSeasonAndColdStopsPlants()
    {
        using var run = new HostRun();
        // The expected figures after 60 waits hold the spring rates for plant age, fireplace and
        // cooking fuel, and sap.
        run.Run("wait 60");
        string spring = run.Run("farm");
        Assert.Contains("plant at open: Healthy, age 120.", spring);
        Assert.Contains("fireplace at open: fuel 9.75", spring);
        Assert.Contains("sap at open: sap 2", spring);
        Assert.Contains("cooking at open: fuel 9.991", spring);
        run.Run("set Cheats.Season Override = Winter", "wait 2");
        Assert.Contains("plant at open: TooCold", run.Run("farm plant"));
        // Heat lets the plant keep growing in winter.
        run.Run("place plant heat", "wait 2");
        Assert.Contains("plant at heat: Healthy", run.Run("farm plant"));
        // Naming the plant's pickable as a hardy crop lets it stay healthy in the open in winter.
        run.Run("set Protection.Winter Hardy Crops = Pickable_Turnip", "place plant open", "wait 2");
        Assert.Contains("plant at open: Healthy", run.Run("farm plant"));
    }

    [Fact]
    public void PlayerDrainsFollowTheSeasonOutdoors()
    {
        using var run = new HostRun();
        run.Run("set Cheats.Season Override = Winter", "eat Cooked meat", "wait 4");
        Assert.Contains("foods [Cooked meat 595]", run.Run("player"));
        // Outdoors in winter a 10-point stamina action costs 12; under shelter it costs 10.
        Assert.Contains("Stamina used 12,", run.Run("stamina 10"));
        Assert.Contains("Stamina used 10,", run.Run("shelter on", "stamina 10"));
        Assert.Contains("Rested for 315 s.", run.Run("rest"));
        Assert.Contains("wind 0.27 force 0.27", run.Run("player"));
        // Forced rain in winter leaves the wall at full health; the same rain in summer takes it
        // to 99.5.
        run.Run("force Rain", "wait 10");
        Assert.Contains("wall at open: health 100", run.Run("farm wall"));
        run.Run("set Cheats.Season Override = Summer", "wait 10");
        Assert.Contains("wall at open: health 99.5", run.Run("farm wall"));
        Assert.Contains("Run raised by 2.1, level 12.1.", run.Run("skill Run"));
    }

    [Fact]
    public void InteriorPlayerIsSparedTheSeason()
    {
        using var run = new HostRun();
        // The player and the wall both move indoors, so no winter cost or season status should
        // reach them.
        run.Run("set Cheats.Season Override = Winter", "place player interior", "place wall interior", "force Rain", "wait 2");
        Assert.Contains("Stamina used 10,", run.Run("stamina 10"));
        Assert.DoesNotContain("SolsticeSeason", run.Run("player"));
    }
}
