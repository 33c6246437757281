using System;
using System.Collections.Generic;
using ShutterVaultHub.Services;

namespace ShutterVaultHub.Models
{
    /// <summary>
    /// One group of consecutive runs the activity window shows as a single line, already folded.
    /// </summary>
    /// <param name="Latest">The newest run of the group — the one the line speaks for.</param>
    /// <param name="Count">How many runs the group stands for.</param>
    /// <param name="From">The moment of the oldest end among them.</param>
    public sealed record FoldedRun(BackupRun Latest, int Count, DateTime From);

    /// <summary>
    /// Folds a newest-first run list into its detail rows, the way the activity window shows it.
    /// </summary>
    /// <remarks>
    /// Runs of the same profile and phone fold into one row when both are reports that moved
    /// nothing and failed nothing, have the same outcome and detail, and ended on the same date.
    /// </remarks>
    public static class BackupActivityFold
    {
        /// <param name="newestFirst">The runs, newest first.</param>
        /// <returns>The rows, newest first.</returns>
        public static List<FoldedRun> Fold(IEnumerable<BackupRun> newestFirst)
        {
            var result = new List<FoldedRun>();
            // The newest row of each profile and phone name: a row of someone else's in between
            // must not break yours into two lines.
            var openGroup = new Dictionary<string, int>();
            // Example, newest first: A1, B1 and A2 are all alike and all on one day. They give the
            // rows [A with Count 2, B with Count 1]. B1 does not split A.
            foreach (BackupRun run in newestFirst)
            {
                // The newline separator keeps "a"+"bc" apart from "ab"+"c", as long as neither
                // part contains a newline.
                string key = run.ProfileId + "\n" + run.PhoneName;
                // Every run in a group shares Outcome, Detail and date with Latest, so comparing
                // against Latest stands for the whole group.
                if (openGroup.TryGetValue(key, out int index)
                    && Alike(result[index].Latest, run)
                    && result[index].Latest.EndedAt.Date == run.EndedAt.Date)
                {
                    // The input is newest first, so From moves back to the oldest end folded in so
                    // far.
                    result[index] = result[index] with { Count = result[index].Count + 1, From = run.EndedAt };
                    continue;
                }
                result.Add(new FoldedRun(run, 1, run.EndedAt));
                // A run that doesn't fold becomes its key's open row. Older runs can no longer
                // join the earlier row of that key.
                openGroup[key] = result.Count - 1;
            }
            return result;
        }

        /// <summary>
        /// Only reports fold. A run that moved or failed anything always gets its own row.
        /// </summary>
        private static bool Empty(BackupRun b) => b.IsReport && b.Photos + b.Videos == 0 && b.Failed == 0;

        private static bool Alike(BackupRun a, BackupRun b) =>
            Empty(a) && Empty(b) && a.Outcome == b.Outcome && a.Detail == b.Detail;
    }
}
