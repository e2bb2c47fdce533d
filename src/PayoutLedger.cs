using System;
using System.Collections.Generic;

namespace Quaroren.LethalSnapRewards
{
    /// Per-player high-water ledger for photo appraisals. A player is only paid the
    /// amount by which an appraisal exceeds its highest earlier paid appraisal. Only one
    /// photo can be pending (between Prepare and Complete) at a time, and the
    /// high-water marks are only raised when the pending photo is completed as spawned.
    public sealed class PayoutLedger
    {
        private readonly object gate = new object();
        private readonly Dictionary<ulong, int> highest = new Dictionary<ulong, int>();
        private Payout pending;

        public Payout Prepare(IReadOnlyDictionary<ulong, int> appraisals)
        {
            lock (gate)
            {
                if (pending != null)
                {
                    throw new InvalidOperationException("A photo is already being spawned.");
                }

                Dictionary<ulong, int> increases = new Dictionary<ulong, int>();
                int total = 0;
                foreach (KeyValuePair<ulong, int> entry in appraisals)
                {
                    int prior;
                    highest.TryGetValue(entry.Key, out prior);
                    if (entry.Value <= prior)
                    {
                        continue;
                    }

                    // Only the gain over the earlier best is paid; a first appraisal of 50 after a
                    // best of 30 adds 20, and overflow throws rather than wrapping.
                    total = checked(total + (entry.Value - prior));
                    // The full new appraisal is stored, not the gain, so completing can write it
                    // straight in as the new best.
                    increases.Add(entry.Key, entry.Value);
                }

                // An empty appraisal set, or one with no gains, still becomes the pending photo
                // with a value of zero and must be completed.
                pending = new Payout(increases, total);
                return pending;
            }
        }

        public bool Complete(Payout payout, bool spawned)
        {
            lock (gate)
            {
                // A stale or foreign payout is ignored and leaves the current pending photo in
                // place.
                if (payout == null || !ReferenceEquals(pending, payout))
                {
                    return false;
                }

                // A photo that failed to spawn clears pending without raising any best, so those
                // gains can be paid again.
                if (spawned)
                {
                    foreach (KeyValuePair<ulong, int> entry in payout.Increases)
                    {
                        highest[entry.Key] = entry.Value;
                    }
                }

                pending = null;
                return spawned;
            }
        }

        public void Reset()
        {
            lock (gate)
            {
                highest.Clear();
                pending = null;
            }
        }

        public sealed class Payout
        {
            internal readonly Dictionary<ulong, int> Increases;

            internal Payout(Dictionary<ulong, int> increases, int value)
            {
                Increases = increases;
                Value = value;
            }

            public int Value { get; private set; }
        }
    }
}
