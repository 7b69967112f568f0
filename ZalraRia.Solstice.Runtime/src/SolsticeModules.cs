using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Solstice.Integration;

namespace ZalraRia.Solstice.Runtime;

/// <summary>
/// Reading and following the mod's coordination decisions: the product authority from
/// Crucible, and each module's step-aside decision against the installed plugins.
/// </summary>
public static class SolsticeModules
{
    private const string TranslationProduct = "solstice";

    private static ModuleStepAsideDecision stepAside;

    /// <summary>
    /// The module step-aside decision. Never <c>null</c>: until <see cref="Decide"/> has run
    /// it is the decision over no installed plugins.
    /// </summary>
    public static ModuleStepAsideDecision StepAside => stepAside ?? ModuleStepAside.Decide(Enumerable.Empty<InstalledPlugin>());

    /// <summary>
    /// Declares the step-aside sources to Crucible once, decides the modules against every
    /// loaded plugin, and logs each module that steps aside.
    /// </summary>
    public static void Decide(CyribexLog log)
    {
        // Declaration happens only when nothing is yet declared for this product, so repeat calls
        // do not register the sources twice.
        if (!ZalraRia.Cyribex.Crucible.Plugin.Services.StepAside.Declared("com.cyribex.solstice").Any())
        {
            CyribexStepAside.Declare("com.cyribex.solstice", "Solstice", ModuleStepAside.Sources
                .Select(s => new SourceMod(s.Guid, s.Name)));
        }

        // The decision covers every plugin loaded at call time. Plugins loaded later are not seen
        // until Decide runs again.
        stepAside = ModuleStepAside.Decide(Chainloader.PluginInfos.Values
            .Select(p => new InstalledPlugin(p.Metadata.GUID, p.Metadata.Name)));

        foreach (var notice in stepAside.Notices)
        {
            log.Info("Solstice " + notice.Module.ToString().ToLowerInvariant() +
                " module steps aside: " + notice.SourceName + " is installed.");
        }
    }

    /// <summary>
    /// Whether this product's behaviour is on, as the product authority reports it.
    /// </summary>
    public static bool ProductActive(out ConfigBlockReason reason)
    {
        reason = default;
        // The authority is not consulted before the plugin is ready, so the reason stays at its
        // default.
        return Plugin.Ready
            && CyribexAuthority.ProductActive("com.cyribex.solstice", ref reason);
    }

    /// <summary>
    /// Whether a module's behaviour is on, as one composition: the mod's settings, the
    /// product authority, and the module's own decision must all hold.
    /// </summary>
    public static bool Active(SolsticeModule module)
        => Plugin.Settings != null
            && ProductActive(out _)
            && !StepAside.SteppedAside(module);

    /// <summary>
    /// Reports each module that steps aside once per session, and tells the player once per
    /// session when the product is off because Crucible is absent or another owner holds it.
    /// </summary>
    public static void Tick(CyribexLog log)
    {
        if (!Plugin.Ready || Player.m_localPlayer == null) return;

        var session = ZalraRia.Cyribex.Crucible.Plugin.Session;

        // The session generation acts as a once-per-session latch. A new session reports the
        // step-asides again.
        if (stepAside != null && stepAside.Any && noticedSession != session.Generation)
        {
            noticedSession = session.Generation;
            foreach (var notice in stepAside.Notices)
            {
                CyribexStepAside.ReportModule("com.cyribex.solstice", notice.Module.ToString().ToLowerInvariant(), new SourceMod(notice.SourceGuid, notice.SourceName),
                    TranslationProduct, notice.Key);
            }
        }

        // The latch is set only for the two reasons that get a message, so other off reasons are
        // checked again each tick.
        if (offNoticedSession != session.Generation && session.AuthorityReady && !ProductActive(out var reason))
        {
            if (reason == ConfigBlockReason.Absent || reason == ConfigBlockReason.ClaimedElsewhere)
            {
                offNoticedSession = session.Generation;
                string text = SolsticeText.Text(reason == ConfigBlockReason.Absent
                    ? "off_no_crucible" : "off_no_solstice");
                SolsticeText.Centre(text, log);
                log.Info(text);
            }
        }
    }

    public static void Reset()
    {
        stepAside = null;
        // Setting -1 makes the next session generation always differ, so the notices are shown
        // again after a reset.
        noticedSession = -1;
        offNoticedSession = -1;
    }

    private static long noticedSession = -1, offNoticedSession = -1;
}
