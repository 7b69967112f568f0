/*
 * Starts the plugin through a HostRun and checks that it is ready and has logged its registration.
 * It checks that every method named by a HarmonyPatch attribute in the plugin assembly resolves
 * and is patched, that the expected capabilities and console command exist, and that stopping the
 * run removes them all.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ZalraRia.Solstice.Runtime;
using Xunit;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace Solstice.Tests.Runtime;

public class StartTests
{
    [Fact]
    public void LoaderStartsThePluginWithPatchesCapabilitiesAndCommand()
    {
        using var run = new HostRun();
        Assert.True(Plugin.Ready);
        Assert.Contains("Solstice registered; modules start after plugin discovery.", run.Output);

        // Each HarmonyPatch attribute is turned into its target method through AccessTools; a null
        // means the target could not be found.
        var targets = typeof(Plugin).Assembly.GetTypes()
            .SelectMany(t => t.GetCustomAttributes<HarmonyPatch>())
            .Select(a => a.info)
            .Select(i => AccessTools.Method(i.declaringType, i.methodName, i.argumentTypes))
            .ToList();
        Assert.Equal(27, targets.Count);
        Assert.All(targets, Assert.NotNull);
        var patched = Harmony.GetAllPatchedMethods().ToList();
        Assert.All(targets, t => Assert.Contains(t, patched));

        // Only capabilities owned by the plugin's Guid are kept, sorted so they can be compared
        // with an ordered array.
        var ids = CruciblePlugin.Services.Capabilities.All.Where(c => c.Product == Plugin.Guid).Select(c => c.Id).OrderBy(i => i);
        Assert.Equal(new[] { "cyribex.diagnostics.com.cyribex.solstice", "cyribex.hud.occupied", "cyribex.seasons.clock", "cyribex.seasons.facts", "cyribex.seasons.view" }, ids);
        Assert.True(global::Console.m_commands.ContainsKey(SolsticeCommand.CommandName));

        run.Stop();
        Assert.False(Plugin.Ready);
        // After Stop, no patched method may still list the plugin among its owners.
        Assert.All(Harmony.GetAllPatchedMethods(), m => Assert.DoesNotContain(Plugin.Guid, Harmony.GetPatchInfo(m).Owners));
    }
}
