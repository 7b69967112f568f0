/*
 * Applies season defaults from a JSON file in the BepInEx config folder once per distinct file
 * content. Run hashes the file bytes with SHA-256 and compares the digest with one kept in a
 * marker file next to it. It then plans the text with SeasonConfigImport.Plan and applies the
 * changes through SolsticeConfig.ApplyImport. The digest is written only after a successful plan,
 * so a rejected file leaves no marker and is planned again on the next run.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Solstice.Config;

namespace ZalraRia.Solstice.Runtime
{
    public static class SeasonImport
    {
        #region Fields

        private const string FileName = "Solstice.seasons.json";
        public const string MarkerName = "com.cyribex.solstice.seasons-import";
        public const string LegacyMarkerName = "com.zalraria.solstice.seasons-import";

        #endregion
        #region Methods

        public static void Run(SolsticeConfig settings, CyribexLog log)
        {
            if (settings == null || log == null) return;
            var path = Path.Combine(BepInEx.Paths.ConfigPath, FileName);
            if (!File.Exists(path)) return;
            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception caught)
            {
                log.Warning("Seasons import was not read: " + caught.GetType().Name + ".");
                return;
            }
            string digest;
            // Dashes from BitConverter are removed and the hex is lowercased, giving the
            // 64-character form that is stored in the marker and compared ordinally.
            using (var hash = SHA256.Create()) digest = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            var marker = Path.Combine(BepInEx.Paths.ConfigPath, MarkerName);
            // ReadMarker returns an empty string when the file can't be read, and that never
            // equals a digest, so the import then runs again.
            if (File.Exists(marker) && string.Equals(ReadMarker(marker), digest, StringComparison.Ordinal)) return;
            var plan = SeasonConfigImport.Plan(Encoding.UTF8.GetString(bytes));
            if (!plan.Ok)
            {
                log.Warning("Seasons import was not applied: " + plan.Error);
                return;
            }
            var applied = settings.ApplyImport(plan.Changes);
            // A failed marker write is only logged, and the next Run plans and applies the same
            // file again.
            try { File.WriteAllText(marker, digest); }
            catch (Exception caught) { log.Warning("Seasons import marker was not saved: " + caught.GetType().Name + "."); }
            log.Info("Seasons import applied " + applied + " default setting" + (applied == 1 ? "" : "s")
                + ". Left unmapped: " + plan.Unmapped.Count + ". Unknown fields: " + plan.Unknown.Count + ".");
        }

        private static string ReadMarker(string path)
        {
            try { return File.ReadAllText(path).Trim(); }
            catch (Exception) { return ""; }
        }

        #endregion
    }
}
