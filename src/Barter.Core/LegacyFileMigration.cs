using System;
using System.IO;

namespace ZalraRia.Barter
{
    /// <summary>What the one-time legacy migration did.</summary>
    public sealed class LegacyFileResult
    {
        /// <summary>
        /// Backup is set only when the legacy file was renamed. Problem is set on Failed, or on
        /// Migrated when the rename did not happen.
        /// </summary>
        internal LegacyFileResult(LegacyFileOutcome outcome, string backup = null, string problem = null)
        {
            Outcome = outcome;
            Backup = backup;
            Problem = problem;
        }

        public LegacyFileOutcome Outcome { get; }
        public string Backup { get; }
        public string Problem { get; }
    }

    /// <summary>
    /// Carries an old settings file over to its current name so a player keeps
    /// everything it had set.
    ///
    ///  - No legacy file: nothing.
    ///  - Current file present: it stands.
    ///  - Current file absent (the usual first run after updating): the legacy file
    ///    is copied in, read back, and only then renamed to <c>&lt;name&gt;.bak</c>.
    ///    </summary>
    public static class LegacyFileMigration
    {
        /// <summary>
        /// <see cref="Run"/> for a caller that must not go on when the legacy file
        /// was present and nothing was carried over: this throws rather than
        /// reporting success, so defaults are never saved over keys that could not
        /// be moved.
        /// </summary>
        public static LegacyFileResult PrepareSettings(
            string directory, string legacyName, string currentName)
        {
            // Only Failed stops the caller. A Migrated result whose rename failed still returns,
            // because the settings already stand under the current name.
            LegacyFileResult result = Run(directory, legacyName, currentName);
            if (result.Outcome == LegacyFileOutcome.Failed)
            {
                throw new IOException("Legacy settings could not be carried over; " +
                    "initialization stopped before defaults were saved. " +
                    result.Problem);
            }
            return result;
        }

        public static LegacyFileResult Run(string directory, string legacyName, string currentName)
        {
            if (string.IsNullOrEmpty(directory))
                throw new ArgumentException("A config directory is required.", nameof(directory));
            // The names are compared ignoring case, so two names that differ only in case are
            // refused; on a case-insensitive file system they would be the same file.
            if (string.IsNullOrEmpty(legacyName) || string.IsNullOrEmpty(currentName) ||
                string.Equals(legacyName, currentName, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Two different file names are required.");
            }

            string legacy = Path.Combine(directory, legacyName);
            string current = Path.Combine(directory, currentName);
            if (!File.Exists(legacy))
                return new LegacyFileResult(LegacyFileOutcome.None);
            // The file this build wrote stands. The old one loses nothing for it.
            if (File.Exists(current))
                return new LegacyFileResult(LegacyFileOutcome.KeptNew);

            // Copy first. The old file keeps its name until its bytes are readable
            // at the new one: if they never are, there is still exactly one
            // settings file, and the next run tries the carry-over again.
            string temp = current + ".migrate-" + Guid.NewGuid().ToString("N");
            try
            {
                byte[] bytes = File.ReadAllBytes(legacy);
                File.WriteAllBytes(temp, bytes);
                // Some shared folders mis-report a copy as successful. Settings are
                // a poor thing to lose quietly.
                if (!bytes.AsSpan().SequenceEqual(File.ReadAllBytes(temp)))
                    throw new IOException("The copied settings failed readback.");
                // A file that appeared while the copy was being written was made by
                // this build in the meantime; it keeps its name.
                if (File.Exists(current))
                    return new LegacyFileResult(LegacyFileOutcome.KeptNew);

                // Move does not overwrite. If the current file appears after the check above, this
                // throws IOException, and the catch reports KeptNew.
                File.Move(temp, current);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A file now standing under the current name is kept; otherwise
                // nothing was carried over, and a failure is what a caller must
                // not step past.
                return File.Exists(current)
                    ? new LegacyFileResult(LegacyFileOutcome.KeptNew)
                    : new LegacyFileResult(LegacyFileOutcome.Failed, null, ex.Message);
            }
            finally
            {
                // Exactly one settings file afterwards, whatever just happened:
                // never fail just to drop a copy.
                try
                {
                    // After a successful Move the temp name is gone, so this only finds leftovers
                    // from a failure or from the early KeptNew return.
                    if (File.Exists(temp))
                        File.Delete(temp);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            // The name is freshly this build's now. The old file keeps a name the
            // game ignores, and is never deleted.
            try
            {
                // Tries legacy.bak first, then legacy.1.bak up to legacy.999.bak. When all are
                // taken it throws IOException, which the catch below turns into a Problem.
                string backup = FreeName(legacy);
                File.Move(legacy, backup);
                return new LegacyFileResult(LegacyFileOutcome.Migrated, backup, null);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // The result is still Migrated. On later runs the current file exists, so the old
                // file is left untouched as KeptNew.
                return new LegacyFileResult(LegacyFileOutcome.Migrated, null,
                    "The old file kept its name: " + ex.Message);
            }
        }

        private static string FreeName(string path)
        {
            string candidate = path + ".bak";
            if (!File.Exists(candidate))
                return candidate;
            for (int i = 1; i < 1000; i++)
            {
                candidate = path + "." + i + ".bak";
                if (!File.Exists(candidate))
                    return candidate;
            }
            throw new IOException("No free backup name for " + Path.GetFileName(path) + ".");
        }
    }
}
