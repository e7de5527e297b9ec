using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Kickoff.Core
{
    /// <summary>
    /// Watches the processes created during start-up and attributes each to the
    /// startup item that launched it — by image path, falling back through the
    /// parent chain. Ticks are accumulated in memory and written once the
    /// measuring window is over.
    /// </summary>
    public sealed class Sampler
    {
        sealed class Rec
        {
            public int Pid, Parent;
            public long Created, CpuTicks, Read, Write;
            public string Name = "", Path, Command;
            public int PathTries;
        }

        /// <summary>
        /// Keyed by pid and creation time because pids are reused. A new process on an old pid gets
        /// its own record.
        /// </summary>
        readonly Dictionary<(int, long), Rec> _recs = new();
        Dictionary<string, int> _servicePids = new();
        readonly long _began;

        public Sampler(long logonTs, int windowSecs)
        {
            LogonTs = logonTs;
            WindowSecs = windowSecs;
            _began = Fmt.Now;
        }

        public long LogonTs { get; }
        /// <summary>
        /// Seconds between sign-in and the sampler starting, floored at zero.
        /// </summary>
        public int BeganAfter => (int)Math.Max(0, _began - LogonTs);
        public int WindowSecs { get; }
        public bool Complete { get; private set; }

        // Ten minutes of slack. A start-up can begin a few seconds "before" sign-in finishes.
        long Cutoff => DateTimeOffset.FromUnixTimeSeconds(LogonTs - 600).ToFileTime();

        public void Run(CancellationToken stop)
        {
            try
            {
                var n = 0;
                while (!stop.IsCancellationRequested && Fmt.Now < LogonTs + WindowSecs)
                {
                    // Service pids are read on every fifth pass, about every ten seconds at the
                    // two-second pace.
                    Sample(n++ % 5 == 0);
                    // Returns early when stop is signalled.
                    stop.WaitHandle.WaitOne(2000);
                }
                // A cancelled window never sets Complete, so nothing is written for it.
                if (stop.IsCancellationRequested) return;
                Sample(true);          // one last read, so everything still running is counted
                Complete = true;       // the owner writes the record; a cancelled window leaves it unfinished
            }
            catch (Exception ex) { Log.Write("Sampler: " + ex); }
        }

        void Sample(bool services)
        {
            var cutoff = Cutoff;
            foreach (var p in Native.Processes())
            {
                // Pids 0 to 4 are the idle and System processes. Processes created over ten
                // minutes before sign-in are ignored. Created is a FILETIME.
                if (p.Pid <= 4 || p.Created < cutoff) continue;
                if (!_recs.TryGetValue((p.Pid, p.Created), out var r))
                    _recs[(p.Pid, p.Created)] = r = new Rec { Pid = p.Pid, Parent = p.ParentPid, Created = p.Created, Name = p.Name };
                // Each pass replaces the counters, so the last reading taken stands.
                r.CpuTicks = p.CpuTicks;
                r.Read = p.ReadBytes;
                r.Write = p.WriteBytes;
                // The path is asked for at most three times. If it stays null, the process can
                // only be matched by image name or parent.
                if (r.Path is null && r.PathTries++ < 3)
                    (r.Path, r.Command) = Native.ProcessInfo(p.Pid);
            }
            if (services) _servicePids = Native.ServicePids();
        }

        // --- Attribution: which startup item do these processes belong to? ----

        // Expand, unquote, collapse the spaces and lowercase, so that two spellings
        // of one command compare equal.
        static string Plain(string command)
            => string.Join(' ', Environment.ExpandEnvironmentVariables(command)
                .Replace("\"", "").Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

        /// <summary>Item id → (cpu ms, bytes read, bytes written, processes attributed, first ms after sign-in).</summary>
        public Dictionary<string, (long cpu, long read, long write, int count, long firstMs)> Attribute(
            IReadOnlyList<StartupItem> items)
        {
            // Windows paths compare without case.
            var byPath = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var byName = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Commands are kept for disabled items too, but only enabled ones with a target are
            // indexed below.
            var commands = new Dictionary<string, string>();
            var packages = new List<(string dir, string id)>();
            var byPid = new Dictionary<int, List<string>>();

            foreach (var item in items)
            {
                commands[item.Id] = Plain(item.Command);
                if (item.State == ItemState.Disabled || item.Target is null) continue;
                if (item.Source == Src.Store)
                    packages.Add((item.Target.TrimEnd('\\') + "\\", item.Id));
                else if (item.Source == Src.Service)
                {
                    // Only a service with its own process is countable; a shared svchost is not.
                    if (_servicePids.TryGetValue(item.ServiceName, out var pid)
                        && _servicePids.Count(s => s.Value == pid) == 1)
                    {
                        if (!byPid.TryGetValue(pid, out var forPid)) byPid[pid] = forPid = new List<string>();
                        forPid.Add(item.Id);
                    }
                }
                else
                {
                    if (!byPath.TryGetValue(item.Target, out var forPath)) byPath[item.Target] = forPath = new List<string>();
                    forPath.Add(item.Id);
                    var fileName = Path.GetFileName(item.Target);
                    if (!byName.TryGetValue(fileName, out var forName)) byName[fileName] = forName = new List<string>();
                    forName.Add(item.Id);
                }
            }

            // Null results are cached too, so an ownerless chain is walked only once.
            var owners = new Dictionary<Rec, List<string>?>();
            List<string>? OwnersOf(Rec r, int depth = 0)
            {
                if (owners.TryGetValue(r, out var known)) return known;
                List<string>? own = null;

                // A parent must be created no later than its child, because a reused pid can
                // belong to a younger process.
                Rec? ParentOf(Rec child)
                    => depth >= 8 ? null
                        : _recs.Values.FirstOrDefault(p
                            => p.Pid == child.Parent && p.Created <= child.Created && p != child);

                if (r.Path is not null && byPath.TryGetValue(r.Path, out var direct))
                {
                    own = direct;
                    // Several shortcuts can point at one stub. If the process carries any
                    // arguments, match those before concluding that the rows are ambiguous.
                    if (direct.Count > 1)
                    {
                        // For example, "\"C:\A\b.exe\"  -S" becomes "c:\a\b.exe -s".
                        var mine = r.Command is null ? "" : Plain(r.Command);
                        var picked = direct.Where(id => commands[id] == mine).ToList();
                        if (picked.Count > 0)
                            own = picked;
                        else if (ParentOf(r) is { } parent && OwnersOf(parent, depth + 1) is { } up
                                 && up.All(direct.Contains))
                            own = up;   // the same program said the same thing a moment earlier
                    }
                }
                else if (r.Path is not null
                         && packages.FirstOrDefault(p => r.Path.StartsWith(p.dir, StringComparison.OrdinalIgnoreCase)) is (_, { } id))
                    own = new List<string>(1) { id };   // a store app runs from inside its package folder
                else if (byPid.TryGetValue(r.Pid, out var byServicePid))
                    own = byServicePid;                // a service alone in its own process
                else if (r.Path is null && byName.TryGetValue(r.Name, out var byImage) && byImage.Count == 1)
                    own = byImage;                      // no path when we lack query rights
                else if (ParentOf(r) is { } parent)
                    own = OwnersOf(parent, depth + 1);   // otherwise inherit from the parent, up to eight levels

                return owners[r] = own;
            }

            // A FILETIME, counted in 100 ns ticks.
            var logonMs = DateTimeOffset.FromUnixTimeSeconds(LogonTs).ToFileTime();
            var usage = new Dictionary<string, (long cpu, long read, long write, int count, long firstMs)>();
            foreach (var r in _recs.Values)
            {
                var who = OwnersOf(r);
                if (who is null) continue;
                // Dividing ticks by 10,000 gives ms; 35,000,000 ticks is 3500 ms. This is negative
                // for processes created before sign-in.
                var firstMs = (r.Created - logonMs) / 10000;
                foreach (var id in who)
                {
                    // Starting at long.MaxValue lets the first real value win the Math.Min.
                    var (cpu, read, write, count, first) = usage.TryGetValue(id, out var u)
                        ? u : (0L, 0L, 0L, 0, long.MaxValue);
                    // A process with several owners is counted in full for each one.
                    usage[id] = (cpu + r.CpuTicks / 10000, read + r.Read, write + r.Write, count + 1,
                        Math.Min(first, firstMs));
                }
            }
            return usage;
        }
    }
}
