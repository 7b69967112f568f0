// Stand-in for the Crucible framework's core, written from its callers: a product and capability
// registry whose providers can be resolved and called, the session and its authority, step-aside
// declarations, the headless switch and the log.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    public enum MultiplayerPolicy { ClientOnly, ServerOnly, RequiredOnBothSides }

    public sealed class ProductMetadata
    {
        public ProductMetadata(string guid, string name, Version version, Version protocol, Version minimumProtocol, MultiplayerPolicy policy, string family)
        {
            Guid = guid;
            Name = name;
        }

        public string Guid { get; }
        public string Name { get; }
    }

    /// <summary>One provider: the product that offers it, its id, its contract version and the delegate.</summary>
    public sealed class Capability
    {
        internal Capability(string product, string id, Version version, Delegate provider)
        {
            Product = product;
            Id = id;
            Version = version;
            Provider = provider;
        }

        public string Product { get; }
        public string Id { get; }
        public Version Version { get; }
        public Delegate Provider { get; }
    }

    public sealed class CapabilityRegistry
    {
        private readonly List<Capability> all = new List<Capability>();

        public IReadOnlyList<Capability> All => all;

        public void Add(string product, string id, Version version, Delegate provider)
        {
            if (string.IsNullOrEmpty(id) || version == null || provider == null) throw new ArgumentException("A capability needs an id, a version and a provider.");
            if (all.Any(c => c.Product == product && c.Id == id)) throw new InvalidOperationException(product + " already offers " + id + ".");
            all.Add(new Capability(product, id, version, provider));
        }

        internal void RemoveProduct(string product) => all.RemoveAll(c => c.Product == product);

        /// <summary>A provider of the id whose contract has the wanted major version and at least its minor.</summary>
        public bool TryResolve<T>(string id, Version version, out T provider) where T : class
        {
            provider = all.Where(c => c.Id == id && Compatible(c.Version, version)).Select(c => c.Provider as T).FirstOrDefault(p => p != null);
            return provider != null;
        }

        public IEnumerable<Capability> Providers(string id, Version version) => all.Where(c => c.Id == id && Compatible(c.Version, version)).ToList();

        private static bool Compatible(Version offered, Version wanted) => offered.Major == wanted.Major && offered >= wanted;
    }

    public sealed class ProductRegistration : IDisposable
    {
        private readonly CrucibleServices services;

        internal ProductRegistration(CrucibleServices services, ProductMetadata metadata)
        {
            this.services = services;
            Metadata = metadata;
        }

        public ProductMetadata Metadata { get; }

        public void AddCapability<T>(string id, Version version, T provider) where T : Delegate
            => services.Capabilities.Add(Metadata.Guid, id, version, provider);

        public void Dispose() => services.Unregister(Metadata.Guid);
    }

    public sealed class SourceMod
    {
        public SourceMod(string guid, string name) { Guid = guid; Name = name; }
        public string Guid { get; }
        public string Name { get; }
    }

    public sealed class StepAsideRegistry
    {
        private readonly Dictionary<string, List<SourceMod>> declared = new Dictionary<string, List<SourceMod>>(StringComparer.Ordinal);
        public IEnumerable<SourceMod> Declared(string product) => declared.TryGetValue(product, out var list) ? list : Enumerable.Empty<SourceMod>();
        internal void Declare(string product, IEnumerable<SourceMod> sources) => declared[product] = sources.ToList();
    }

    public sealed class CrucibleServices
    {
        private readonly Dictionary<string, ProductMetadata> products = new Dictionary<string, ProductMetadata>(StringComparer.Ordinal);

        public CapabilityRegistry Capabilities { get; } = new CapabilityRegistry();
        public StepAsideRegistry StepAside { get; } = new StepAsideRegistry();

        public ProductRegistration Register(ProductMetadata metadata)
        {
            if (metadata == null) throw new ArgumentNullException(nameof(metadata));
            if (products.ContainsKey(metadata.Guid)) throw new InvalidOperationException(metadata.Guid + " is already registered.");
            products[metadata.Guid] = metadata;
            return new ProductRegistration(this, metadata);
        }

        internal void Unregister(string guid)
        {
            products.Remove(guid);
            Capabilities.RemoveProduct(guid);
        }
    }

    /// <summary>What this session is: whether it decides the shared values, and what the server runs.</summary>
    public sealed class CrucibleSession
    {
        private readonly HashSet<string> serverProducts = new HashSet<string>(StringComparer.Ordinal);

        public long Generation { get; private set; }
        public bool AuthorityReady { get; private set; }
        public bool Authority { get; private set; } = true;
        public bool ServerHasCrucible { get; private set; } = true;
        public bool Admin { get; private set; }
        /// <summary>The server's values of its shared settings, by product and section.key.</summary>
        public Dictionary<string, string> ServerValues { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>A new game session: as host (authority) or as a client of a server with the given products.</summary>
        public void Begin(bool authority, bool serverHasCrucible, IEnumerable<string> serverProducts, bool admin)
        {
            Generation++;
            Authority = authority;
            ServerHasCrucible = serverHasCrucible;
            Admin = admin;
            this.serverProducts.Clear();
            foreach (string product in serverProducts ?? Enumerable.Empty<string>()) this.serverProducts.Add(product);
            AuthorityReady = true;
        }

        public bool ServerRuns(string product) => serverProducts.Contains(product);
    }

    [BepInPlugin("com.cyribex.crucible", "Crucible", "0.3.28")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public static bool IsReady { get; private set; }
        public static CrucibleServices Services { get; private set; }
        public static CrucibleSession Session { get; } = new CrucibleSession();

        private void Awake()
        {
            Services = new CrucibleServices();
            IsReady = true;
        }

        private void OnDestroy()
        {
            IsReady = false;
            Services = null;
        }
    }

    public static class CyribexHeadless
    {
        /// <summary>False on a dedicated server, which has no screen to draw on.</summary>
        public static bool AllowsUi { get; set; } = true;
    }

    public enum LogSeverity { Trace, Debug, Verbose, Info, Warning, Error }

    public sealed class CyribexLog
    {
        private readonly ManualLogSource source;

        private CyribexLog(ManualLogSource source) { this.source = source; }

        /// <summary>The lowest severity written; Crucible's log level setting.</summary>
        public static LogSeverity Level { get; set; } = LogSeverity.Info;

        public static CyribexLog For(ManualLogSource source, string name) => new CyribexLog(source ?? new ManualLogSource(name));

        public bool IsEnabled(LogSeverity severity) => severity >= Level;
        public void Debug(string message) { if (IsEnabled(LogSeverity.Debug)) source.LogDebug(message); }
        public void Verbose(string message) { if (IsEnabled(LogSeverity.Verbose)) source.LogDebug(message); }
        public void Info(string message) { if (IsEnabled(LogSeverity.Info)) source.LogInfo(message); }
        public void Warning(string message) { if (IsEnabled(LogSeverity.Warning)) source.LogWarning(message); }
        public void Error(string message) => source.LogError(message);
    }

    public static class CyribexStepAside
    {
        private static readonly ManualLogSource log = new ManualLogSource("Crucible");

        public static void Declare(string product, string name, IEnumerable<SourceMod> sources) => Plugin.Services.StepAside.Declare(product, sources);

        /// <summary>Tells the player that a module of the product stands aside for another mod.</summary>
        public static void ReportModule(string product, string module, SourceMod source, string translationProduct, string key)
        {
            string text = CyribexTranslations.Find(translationProduct)?.Format(key, source.Name) ?? key;
            log.LogInfo(product + " " + module + ": " + text);
            Notices.Show(text);
        }
    }

    internal static class Notices
    {
        public static void Show(string text)
        {
            if (CyribexHeadless.AllowsUi && MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
        }
    }
}
