using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Solstice.Integration;

/// <summary>A plugin reported as installed, by its stable identifier and display name.</summary>
public readonly struct InstalledPlugin
{
    /// <summary>
    /// Null becomes an empty string, so Matches never compares against null. A default struct still
    /// holds null fields, because this constructor does not run for it.
    /// </summary>
    public InstalledPlugin(string guid, string name)
    {
        Guid = guid ?? "";
        Name = name ?? "";
    }

    public string Guid { get; }

    public string Name { get; }
}

/// <summary>An installed plugin claiming the same module as this one; see ModuleStepAside.</summary>
public sealed class ModuleSource
{
    internal ModuleSource(string guid, string name, SolsticeModule module)
    {
        Guid = guid;
        Name = name;
        Module = module;
    }

    /// <summary>The plugin's stable identifier, the only thing matched.</summary>
    public string Guid { get; }

    public string Name { get; }

    public SolsticeModule Module { get; }

    /// <summary>
    /// Only the GUID decides a match, compared ordinally and case-sensitively. A plugin that shares
    /// a display name but has another GUID is never matched.
    /// </summary>
    public bool Matches(InstalledPlugin plugin) => string.Equals(plugin.Guid, Guid, StringComparison.Ordinal);
}

public readonly struct StepAsideNotice(SolsticeModule module, string sourceName, string sourceGuid)
{
    public SolsticeModule Module { get; } = module;

    /// <summary>The other plugin's display name, for the notice only.</summary>
    public string SourceName { get; } = sourceName;

    /// <summary>The claimed source's GUID, kept beside its name because the name is display
    /// text only.</summary>
    public string SourceGuid { get; } = sourceGuid;
    /// <summary>
    /// The key for this notice's message, built from the module name in lower case.
    /// </summary>
    public string Key => KeyOf(Module);
    public static string KeyOf(SolsticeModule module) => $"step_aside_{module.ToString().ToLowerInvariant()}";
}

/// <summary>The decision ModuleStepAside reaches: which modules this plugin stood aside in favour
/// of, and which sources those modules belong to.</summary>
public sealed class ModuleStepAsideDecision
{
    private readonly HashSet<SolsticeModule> aside;

    internal ModuleStepAsideDecision(IReadOnlyList<ModuleSource> present)
    {
        Present = present;
        // Several sources can name the same module, and the set keeps it once. Present and Notices
        // still keep one entry per source.
        aside = [.. present.Select(p => p.Module)];
        // Sorting is by module only, so two sources of one module keep their order in Sources.
        Notices = present.OrderBy(p => p.Module).Select(p => new StepAsideNotice(p.Module, p.Name, p.Guid)).ToList();
    }

    /// <summary>Which present sources own which steppable module; see ModuleSource.</summary>
    public IReadOnlyList<ModuleSource> Present { get; }

    /// <summary>Whether this plugin stood aside from any module in favour of another plugin.</summary>
    public bool Any => aside.Count > 0;

    /// <summary>True when this plugin stood aside from the module. Distinct from Any, which is
    /// true for any one of them.</summary>
    public bool SteppedAside(SolsticeModule module) => aside.Contains(module);

    /// <summary>One notice per present source, ordered by module.</summary>
    public IReadOnlyList<StepAsideNotice> Notices { get; }
}

/// <summary>Decides which Solstice modules this plugin stands aside for, so that a second copy of
/// the same feature layer refuses to run beside its predecessor instead of racing it.</summary>
public static class ModuleStepAside
{
    /// <summary>The third-party Seasons plugin.</summary>
    public static readonly ModuleSource Seasons = new("shudnal.Seasons", "Seasons", SolsticeModule.Seasons);

    /// <summary>The third-party Seasonality plugin.</summary>
    public static readonly ModuleSource Seasonality = new("RustyMods.Seasonality", "Seasonality", SolsticeModule.Seasons);

    /// <summary>
    /// Decide checks sources in this order. It fixes the order of Present, and of notices that
    /// share a module.
    /// </summary>
    public static IReadOnlyList<ModuleSource> Sources { get; } = [Seasons, Seasonality];

    /// <summary>The decision for a set of installed plugins, which must not be null.
    /// ModuleStepAsideDecision.Present is the sources that matched.</summary>
    public static ModuleStepAsideDecision Decide(
        IEnumerable<InstalledPlugin> installed)
    {
        if (installed == null) throw new ArgumentNullException(nameof(installed));
        // Copied to a list once, because each source scans it and a lazy sequence would otherwise
        // be enumerated again for every source.
        var list = installed.ToList();
        return new(Sources.Where(s => list.Any(s.Matches)).ToList());
    }
}
