using System;
using System.IO;

namespace ZalraRia.Solstice {
    // How the one-time carry-over of an older mod file ended.
    //   None      — there was nothing old to carry over
    //   Migrated  — the old content now lives at the new name; the old file
    //               was renamed to a backup name, or kept its name (Problem says why)
    //   KeptNew   — the new file was already there; the old one is untouched
    //   Failed    — not even a verified copy could be written; it stays put
    public enum LegacyFileOutcome { None, Migrated, KeptNew, Failed }

    public sealed class LegacyFileResult {
        internal LegacyFileResult(LegacyFileOutcome outcome, string backup = null, string problem = null) {
            Outcome = outcome;
            Backup = backup;
            Problem = problem;
        }

        public LegacyFileOutcome Outcome { get; }
        // Only for Migrated: the name the old file was moved to.
        public string Backup { get; }
        // Why the old file stayed, or why the carry-over failed.
        public string Problem { get; }
    }

    // Carries an older mod version's file over to this one, once.
    //
    // Users who install this mod in place of an older version find their old
    // settings file waiting under the new name.
    public static class LegacyFileMigration {
        // The migration that must stop start-up when it cannot complete:
        // defaults initialized over a file that was about to be carried over
        // would overwrite the only good copy of it.
        public static LegacyFileResult PrepareSettings(string directory, string legacyName, string currentName) {
            // Only Failed stops start-up. None, KeptNew and Migrated return normally, including a
            // Migrated whose old file kept its name.
            var result = Run(directory, legacyName, currentName);
            if (result.Outcome == LegacyFileOutcome.Failed)
                throw new IOException(
                    "Legacy settings could not be carried over; initialization stopped " +
                    "before defaults were saved. " + result.Problem);
            return result;
        }

        public static LegacyFileResult Run(string directory, string legacyName,
                                           string currentName) {
            if (string.IsNullOrEmpty(directory))
                throw new ArgumentException("A config directory is required.", nameof(directory));
            // Names are compared ignoring case, so "a.cfg" and "A.cfg" are rejected: on a
            // case-insensitive file system they are the same file.
            if (string.IsNullOrEmpty(legacyName) || string.IsNullOrEmpty(currentName) ||
                string.Equals(legacyName, currentName, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Two different file names are required.");

            string legacy = Path.Combine(directory, legacyName);
            string current = Path.Combine(directory, currentName);
            // With no old file the result is None, even when the new file exists.
            if (!File.Exists(legacy))
                return new LegacyFileResult(LegacyFileOutcome.None);
            // A user who edits a new-name file afterwards must not be undone
            // by an old one that happens to still sit beside it.
            if (File.Exists(current))
                return new LegacyFileResult(LegacyFileOutcome.KeptNew);

            // Copy first, prove it, take the name; the old file is renamed
            // only once the new one is in place.
            string staging = current + ".migrate-" + Guid.NewGuid().ToString("N");
            try {
                byte[] copied = File.ReadAllBytes(legacy);
                File.WriteAllBytes(staging, copied);
                // The readback is compared byte for byte. A mismatch throws and is handled below
                // like any other I/O failure.
                if (!copied.AsSpan().SequenceEqual(File.ReadAllBytes(staging)))
                    throw new IOException("The copied settings failed readback.");
                // Checked again because another writer may have created the new file since the
                // first check. The staging copy is then discarded by the finally block.
                if (File.Exists(current))
                    return new LegacyFileResult(LegacyFileOutcome.KeptNew);
                File.Move(staging, current);
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                // If the new name exists after a failure, that file is kept rather than reported
                // as Failed.
                return File.Exists(current)
                    ? new LegacyFileResult(LegacyFileOutcome.KeptNew)
                    : new LegacyFileResult(LegacyFileOutcome.Failed, problem: e.Message);
            } finally {
                // Runs on success, early return and failure. Delete errors are swallowed so a
                // leftover staging file never turns the result into an exception.
                try { if (File.Exists(staging)) File.Delete(staging); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }

            string moved;
            try {
                // Throws IOException when every backup name is taken. This is caught below and
                // still counts as Migrated.
                moved = FreeBackupName(legacy);
                File.Move(legacy, moved);
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                // The carry-over still holds: the content is at the new name,
                // only the old file kept its own.
                return new LegacyFileResult(LegacyFileOutcome.Migrated,
                    problem: "The old file kept its name: " + e.Message);
            }
            return new LegacyFileResult(LegacyFileOutcome.Migrated, moved);
        }

        // The old file confirms the migration by taking the backup name, so a
        // user can always tell where they came from and put it back.
        private static string FreeBackupName(string path) {
            // For "old.cfg": "old.cfg.bak", then "old.cfg.1.bak" up to "old.cfg.999.bak".
            string first = path + ".bak";
            if (!File.Exists(first)) return first;
            for (int n = 1; n < 1000; n++) {
                string candidate = path + "." + n + ".bak";
                if (!File.Exists(candidate)) return candidate;
            }
            throw new IOException("No free backup name for " + Path.GetFileName(path) + ".");
        }
    }
}
