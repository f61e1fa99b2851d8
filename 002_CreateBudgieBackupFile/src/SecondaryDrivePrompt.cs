using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CreateBudgieBackupFile
{
    /// <summary>
    /// The "which secondary backup drive should I use?" logic, pulled apart so it can be tested
    /// without a machine with the right drives plugged in.
    ///
    /// The set of drives is snapshotted before and after the user is asked to plug a drive in, and the
    /// two snapshots are compared: exactly one new ready drive is used, several are offered for a choice.
    /// </summary>
    internal static class SecondaryDrivePrompt
    {
        /// <summary>The most plug-in-and-retry attempts the prompt makes.</summary>
        internal const int MaxPlugInAttempts = 3;

        /// <summary>The most removable drives that get their own button in the which-drive dialog.</summary>
        internal const int MaxDriveButtons = 6;

        /// <summary>
        /// The drives that are mounted right now (the real machine version - the return value is the input
        /// to <see cref="Decide"/>).
        /// </summary>
        internal static List<DriveSnapshotEntry> Snapshot()
        {
            // Filled in drive by drive, so a failure part-way still returns the drives already
            // read; a failure to enumerate at all returns an empty list.
            var result = new List<DriveSnapshotEntry>();

            DriveInfo[] drives;
            try
            {
                drives = DriveInfo.GetDrives();
            }

            catch (Exception ex)
            {
                VerboseLog.Log("SecondaryDrivePrompt.Snapshot: could not enumerate drives - " + ex.GetType().Name + ": " + ex.Message, VerboseLog.LogLevel.High);

                return result;
            }

            foreach (DriveInfo drive in drives)
            {
                string name;
                bool isReady;

                // Name and IsReady are read together so a drive that throws on either is left out
                // whole, rather than recorded with a half-known state.
                try
                {
                    name    = drive.Name;
                    isReady = drive.IsReady;
                }

                catch (Exception ex)
                {
                    VerboseLog.Log("SecondaryDrivePrompt.Snapshot: a drive would not answer - " + ex.GetType().Name + ": " + ex.Message, VerboseLog.LogLevel.High);

                    continue;
                }

                result.Add(new DriveSnapshotEntry(name, isReady));
            }

            return result;
        }

        /// <summary>Normalise a drive name for comparing snapshots: trimmed and upper-cased.</summary>
        private static string Key(string name)
        {
            // Both snapshots pass through this, so " e:\" and "E:\" count as the same drive.
            return name.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Interpret two snapshots - every drive that is ready now but was not ready (or not there) before is a
        /// candidate; one candidate is used, several are offered for a choice, and none reports whether a new
        /// drive showed up that is not ready.
        /// </summary>
        internal static SecondaryDriveDecision Decide(IEnumerable<DriveSnapshotEntry> before, IEnumerable<DriveSnapshotEntry> after)
        {
            var start = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            foreach (DriveSnapshotEntry entry in before ?? Enumerable.Empty<DriveSnapshotEntry>())
            {
                // Entries with an empty name have no key to match on and are ignored in both
                // snapshots.
                if (entry.Name.Length == 0) continue;

                string key = Key(entry.Name);
                bool readyBefore;

                // Duplicate names merge with OR: once any entry for a key was ready before, the
                // drive counts as ready before.
                start[key] = entry.IsReady || (start.TryGetValue(key, out readyBefore) && readyBefore);
            }

            var candidates = new List<string>();
            var seen       = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool sawNotReady = false;

            foreach (DriveSnapshotEntry entry in after ?? Enumerable.Empty<DriveSnapshotEntry>())
            {
                if (entry.Name.Length == 0) continue;

                string key = Key(entry.Name);
                // A drive missing from the before snapshot reads as wasReady = false, so it
                // becomes a candidate as soon as it is ready.
                bool wasInBefore = start.TryGetValue(key, out bool wasReady);

                if (entry.IsReady)
                {
                    bool existedBeforeAndWasReady = wasInBefore && wasReady;

                    // The seen set stops the same drive being offered twice when the after
                    // snapshot lists it more than once; the first spelling, trimmed, is kept.
                    if (!existedBeforeAndWasReady && seen.Add(key)) candidates.Add(entry.Name.Trim());
                }

                else if (!wasInBefore)
                {
                    sawNotReady = true; // counts as new, but cannot be used - say so rather than "no drive found".
                }
            }

            // Sorted so the choice dialog and tests see the same order whatever order the drives
            // were enumerated in.
            candidates.Sort(StringComparer.OrdinalIgnoreCase);

            if (candidates.Count == 1)
            {
                return new SecondaryDriveDecision { Choice = SecondaryDriveChoice.UseOne, Drive = candidates[0] };
            }

            if (candidates.Count > 1)
            {
                return new SecondaryDriveDecision { Choice = SecondaryDriveChoice.AskWhich, Candidates = candidates };
            }

            return new SecondaryDriveDecision { Choice = SecondaryDriveChoice.NoneFound, SawDriveThatIsNotReady = sawNotReady };
        }

        /// <summary>
        /// What the secondary drive fields are set to for a given decision - separated out so
        /// the field-filling can be tested as well.
        /// </summary>
        internal static SecondaryFieldState Apply(SecondaryDriveChoice choice, string chosenDrive)
        {
            // Every choice except UseOne clears the fields, as does a null or blank drive.
            if (choice != SecondaryDriveChoice.UseOne) return new SecondaryFieldState(false, "");

            string drive = (chosenDrive ?? "").Trim();

            if (drive.Length == 0) return new SecondaryFieldState(false, "");

            // "E:" on its own is a drive letter rather than a path - store the root so it reads back as one.
            if (drive.Length == 2 && drive[1] == ':') drive += "\\";

            // For example "f:" becomes "f:\", while "F:\" and longer paths are kept as given.
            return new SecondaryFieldState(true, drive);
        }
    }
}
