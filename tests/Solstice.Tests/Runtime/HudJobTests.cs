/*
 * Checks the HUD pieces through text queries on a HostRun: the season plate with its text,
 * position and mark, and the capability that reports the screen box it takes up. It also checks
 * the heat meter that fills while warm clothes are worn in summer, the season and overheat
 * statuses with their modifiers, the season marks built in code, and the rebuilding of HUD pieces
 * after a scene re-entry.
 */
using Xunit;

namespace Solstice.Tests.Runtime;

public class HudJobTests
{
    /// <summary>
    /// Forces summer before it runs any caller lines; the caller disposes the returned run.
    /// </summary>
    private static HostRun Summer(params string[] lines)
    {
        var run = new HostRun();
        run.Run("set Cheats.Season Override = Summer");
        run.Run(lines);
        return run;
    }

    [Fact]
    public void PlateShowsTheSeasonAndKeepsOffOtherBoxes()
    {
        using var run = new HostRun();
        // The plate's screen box is published through the cyribex.hud.occupied capability with the
        // same x, y, width and height.
        Assert.Contains("plate: shown, text \"Spring · Day 1\", at 866, 14, 188 by 24, mark SolsticeSeasonSpring", run.Run("hud"));
        Assert.Contains("cyribex.hud.occupied = (True, 866, 14, 188, 24)", run.Run("cap cyribex.hud.occupied"));
        run.Run("box on");
        // With another box on screen, the plate keeps its x and moves down from y 14 to y 98.
        Assert.Contains("plate: shown, text \"Spring · Day 1\", at 866, 98, 188 by 24", run.Run("hud"));
        // Turning season icons off takes effect after one wait and leaves the plate without a
        // mark.
        run.Run("box off", "set Visuals.Season Icons = false", "wait 1");
        Assert.Contains("at 866, 14, 188 by 24, mark none", run.Run("hud"));
        foreach (string what in new[] { "map", "inventory", "menu" })
        {
            // Opening the map, the inventory or the menu hides the plate, and closing it shows the
            // plate again.
            Assert.Contains("plate: hidden", run.Run("open " + what, "hud"));
            Assert.Contains("plate: shown", run.Run("close " + what, "hud"));
        }
        Assert.Contains("plate: hidden", run.Run("close hud", "hud"));
        // A hidden HUD reports the box as unoccupied, with zeros for every field.
        Assert.Contains("cyribex.hud.occupied = (False, 0, 0, 0, 0)", run.Run("cap cyribex.hud.occupied"));
    }

    [Fact]
    public void HeatMeterFillsWithWarmClothesAndDrains()
    {
        using var run = Summer("equip CapeWolf", "wait 4");
        // After four waits with one warm item the meter is at 0.4; adding the chest piece and
        // waiting eight fills it to 1.
        Assert.Contains("heat meter: shown, fill 0.4, label \"Heat\" 14, at 876, 98, 168 by 18", run.Run("hud"));
        run.Run("equip ArmorWolfChest", "wait 8");
        Assert.Contains("fill 1,", run.Run("hud"));
        // While a notice is shown, the meter moves from x 876 to x 1066.
        Assert.Contains("heat meter: shown, fill 1, label \"Heat\" 14, at 1066, 98", run.Run("notice on", "hud"));
        run.Run("notice off", "place player interior", "wait 1");
        // One wait indoors drains the meter to 0.75; back outside, more waits and Eyescream hide
        // it.
        Assert.Contains("fill 0.75", run.Run("hud"));
        run.Run("place player open", "wait 8", "eat Eyescream", "wait 5");
        Assert.Contains("heat meter: hidden", run.Run("hud"));
    }

    [Fact]
    public void SeasonAndOverheatStatusesComeAndGo()
    {
        using var run = Summer("equip CapeWolf ArmorWolfChest", "wait 2");
        string status = run.Run("status");
        Assert.Contains("SolsticeSeason \"Summer\" (Day 1 of 10.), icon SolsticeSeasonSummer, stamina regen 1, eitr regen 1, speed 0.05, noise -0.2, damage [], skills [Jump +1.1 level +10", status);
        Assert.Contains("SolsticeOverheat \"Overheating\" (Warm clothes in the heat slow your stamina and Eitr recovery.), icon SolsticeHeat, stamina regen 0.8, eitr regen 0.8", status);
        // Overheat needs the chest piece: one wait after it is removed, the status is gone.
        Assert.DoesNotContain("SolsticeOverheat", run.Run("unequip ArmorWolfChest", "wait 1", "status"));
        run.Run("set Cheats.Season Override = Winter", "wait 1");
        Assert.Contains("SolsticeSeason \"Winter\" (Day 1 of 10.), icon SolsticeSeasonWinter, stamina regen 1.1, eitr regen 1, speed -0.05, noise 0.2, damage [Fire Resistant]", run.Run("status"));
        Assert.Contains("Fishing raised by 2.1, level 12.1.", run.Run("skill Fishing"));
        run.Run("set Climate.Season Status = false", "wait 1");
        Assert.DoesNotContain("SolsticeSeason", run.Run("status"));
        // Even with season icons off, the winter status keeps its season icon, while fall falls
        // back to RestedIcon.
        run.Run("set Climate.Season Status = true", "set Visuals.Season Icons = false", "wait 1");
        Assert.Contains("SolsticeSeason \"Winter\" (Day 1 of 10.), icon SolsticeSeasonWinter,", run.Run("status"));
        Assert.Contains("SolsticeSeason \"Fall\" (Day 1 of 10.), icon RestedIcon,", run.Run("set Cheats.Season Override = Fall", "wait 1", "status"));
    }

    [Fact]
    public void MarksAreDrawnInCode()
    {
        using var run = new HostRun();
        var mark = ZalraRia.Solstice.Runtime.SeasonMarks.Mark(ZalraRia.Solstice.Calendar.Season.Winter);
        Assert.Equal("SolsticeSeasonWinter", mark.texture.name);
        // Asking again for the same season returns the very same mark object, so marks are cached.
        Assert.Same(mark, ZalraRia.Solstice.Runtime.SeasonMarks.Mark(ZalraRia.Solstice.Calendar.Season.Winter));
        Assert.Equal("SolsticeHeat", ZalraRia.Solstice.Runtime.SeasonMarks.Heat().texture.name);
    }

    [Fact]
    public void SceneResetsRebuildTheHudPieces()
    {
        using var run = Summer("equip CapeWolf ArmorWolfChest", "wait 12");
        Assert.Contains("heat meter: shown, fill 1,", run.Run("hud"));
        // Holds the current Hud instance so the test can show that re-entry builds a new one.
        var hud = Hud.instance;
        string rebuilt = run.Run("reenter hud", "hud");
        Assert.NotSame(hud, Hud.instance);
        Assert.Contains("plate: shown", rebuilt);
        // The rebuilt meter starts empty, and it is still empty after another re-entry of the
        // world.
        Assert.Contains("heat meter: shown, fill 0,", rebuilt);
        run.Run("wait 12");
        Assert.Contains("heat meter: shown, fill 0,", run.Run("reenter world", "hud"));
        // After the player re-enters, the season status comes back but overheat does not.
        string status = run.Run("reenter player", "status");
        Assert.Contains("SolsticeSeason \"Summer\"", status);
        Assert.DoesNotContain("SolsticeOverheat", status);
    }
}
