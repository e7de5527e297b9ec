using System;
using System.Collections.Generic;
using System.Linq;

namespace Kickoff.Core
{
    /// <summary>The scanned start-up items, shared by the tray agent and the window.</summary>
    public static class Catalog
    {
        static readonly object Gate = new();
        static Scanner? _scanner;
        public static IReadOnlyList<StartupItem> Items { get; private set; } = Array.Empty<StartupItem>();
        public static Dictionary<string, ImpactAvg> Impact { get; private set; } = new();
        public static long ScannedAt { get; private set; }
        public static HashSet<string> Failed { get; private set; } = new();
        public static event Action? Changed;

        /// <summary>Scan and reconcile. Call with the database from any thread.</summary>
        public static IReadOnlyList<StartupItem> Refresh(Db db)
        {
            // Refresh may be called from any thread. The scanner is made once and reused, and all
            // four published values are replaced together under the lock, so a Show cannot
            // interleave with them.
            lock (Gate)
            {
                _scanner ??= new Scanner(db);
                var items = _scanner.Scan();
                var now = Fmt.Now;
                db.Reconcile(items, _scanner.Failed, now);
                // A delay cannot outlive the state that justified it:
                // Windows writes this very list too, whenever it likes.
                // And a source that failed to read proves nothing — leave its delays alone.
                foreach (var delay in db.Delays())
                {
                    var item = items.FirstOrDefault(i => i.Id == delay.ItemId);
                    // An id starts with its source before the first '|'. For example,
                    // "run|demo|OneDrive" gives "run".
                    var source = delay.ItemId.Split('|')[0];
                    // An enabled item loses its delay, and so does a missing item whose source was
                    // read without failing. A disabled item keeps its delay.
                    if (item is { State: ItemState.Enabled }
                        || item is null && !_scanner.Failed.Contains(source))
                    {
                        db.SetDelay(delay.ItemId, null);
                        Log.Write($"Delay dropped for {delay.Name}: "
                            + (item is null ? "the entry is gone" : "it was enabled outside Kickoff") + ".");
                    }
                }
                Impact = db.ImpactAverages();
                // This is a copy, so the published set is not the scanner's own set.
                Failed = new HashSet<string>(_scanner.Failed);
                Items = items;
                ScannedAt = now;
            }
            // Raised after the lock is released, so handlers never run while holding Gate.
            Changed?.Invoke();
            return Items;
        }

        /// <summary>
        /// Publishes a ready list without scanning and with no failed sources. Demo.Load uses it.
        /// </summary>
        public static void Show(List<StartupItem> items, Dictionary<string, ImpactAvg> impact)
        {
            lock (Gate)
            {
                Items = items;
                Impact = impact;
                Failed = new HashSet<string>();
                ScannedAt = Fmt.Now;
            }
            Changed?.Invoke();
        }

        /// <summary>Look up by the catalogue id or by exact name (case-insensitive).</summary>
        public static StartupItem? Find(string idOrName)
            => Items.FirstOrDefault(i => i.Id.Equals(idOrName, StringComparison.OrdinalIgnoreCase))
               ?? Items.FirstOrDefault(i => i.Name.Equals(idOrName, StringComparison.OrdinalIgnoreCase));
    }
}
