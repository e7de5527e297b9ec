using System;
using System.Linq;
using System.Threading;

namespace Kickoff.Core
{
    /// <summary>
    /// The background brain: re-scans the start-up catalogue periodically, and at
    /// Windows sign-in records impact and runs delayed starts. Lives in-process
    /// inside the tray agent.
    /// </summary>
    public sealed class Watcher
    {
        readonly Db db;
        /// <summary>
        /// KICKOFF_CHECK_SECS overrides this when it is 5 or more.
        /// </summary>
        public const int CheckEverySecs = 3600;

        /// <summary>Started at Windows sign-in: run the delayed starts.</summary>
        public bool AtSignIn { get; init; }

        /// <summary>Test seam: pretend the machine signed in just now.</summary>
        public bool SimulateLogin { get; init; }

        /// <summary>
        /// Auto-reset, so several CheckNow calls before one wait produce a single re-check.
        /// </summary>
        readonly AutoResetEvent _checkNow = new(false);

        public Watcher(Db db) => this.db = db;

        /// <summary>Ask for a re-check now (for example after a removal).</summary>
        public void CheckNow() => _checkNow.Set();

        public void Run(CancellationToken stop)
        {
            try
            {
                var now = Fmt.Now;
                var logon = SimulateLogin ? now : Native.LogonTime();
                var settings = db.LoadSettings();

                // Measuring needs the full licence; without it nothing new is measured.
                Sampler? sampler = null;
                // A start-up is measured only within 180 s of sign-in, and only once per sign-in
                // time.
                if (Licensing.Full && logon > 0 && now - logon < 180 && !db.StartupMeasured(logon))
                {
                    sampler = new Sampler(logon, Math.Clamp(settings.MeasureMinutes, 1, 30) * 60);
                    // A background thread, so it never keeps the process alive. It stops on the
                    // same token.
                    new Thread(() => sampler.Run(stop)) { IsBackground = true, Name = "Kickoff sampler", Priority = ThreadPriority.BelowNormal }.Start();
                    Log.Write($"Measuring this start-up for {sampler.WindowSecs} s (sign-in was {now - logon} s ago).");
                }

                // Runs before the delays start, so RunDelays and attribution see a current
                // Catalog.Items.
                Catalog.Refresh(db);

                // Delayed starts run once per sign-in.
                var stamp = logon.ToString();
                // Delays run only within 900 s of sign-in, and not again once this sign-in's stamp
                // is stored.
                var atLogon = (AtSignIn || SimulateLogin) && logon > 0 && now - logon < 900
                              && db.GetState<string>("delays_logon") != stamp;
                // Stored even when delays do not run, so any later start for this same sign-in
                // skips them.
                if (logon > 0) db.SetState("delays_logon", stamp);
                if (atLogon)
                    new Thread(() => RunDelays(logon, stop)) { IsBackground = true, Name = "Kickoff delays" }.Start();

                var nextCheck = Fmt.Now + CheckSecs;
                while (!stop.IsCancellationRequested)
                {
                    // Returns 1 for a CheckNow signal. The five-second timeout is how often the
                    // sampler is polled.
                    var signalled = WaitHandle.WaitAny(new WaitHandle[] { stop.WaitHandle, _checkNow }, 5000);
                    if (stop.IsCancellationRequested) break;

                    if (sampler is { Complete: true })
                    {
                        var usage = sampler.Attribute(Catalog.Items);
                        db.SaveStartup(sampler.LogonTs, sampler.BeganAfter, sampler.WindowSecs, usage);
                        Log.Write($"Start-up measured: {usage.Count} items seen running.");
                        sampler = null;
                        Catalog.Refresh(db);
                    }

                    // Without the full licence, neither the timed nor the requested re-check runs.
                    if (!Licensing.Full) continue;
                    if (signalled == 1 || Fmt.Now >= nextCheck)
                    {
                        Catalog.Refresh(db);
                        nextCheck = Fmt.Now + CheckSecs;
                    }
                }
            }
            catch (Exception ex) { Log.Write("Watcher: " + ex); }
        }

        static int CheckSecs
            => int.TryParse(Environment.GetEnvironmentVariable("KICKOFF_CHECK_SECS"), out var s) && s >= 5
               ? s : CheckEverySecs;

        /// <summary>
        /// Starts the delays that are due, in the order the user arranged them,
        /// two seconds apart at least — never all of them at once.
        /// </summary>
        void RunDelays(long logon, CancellationToken stop)
        {
            var last = 0L;
            foreach (var delay in db.Delays())   // ordered by the user
            {
                // Two 60 s delays give starts at sign-in + 60 and + 62 at the earliest. A late
                // first start pushes the second start back as well.
                var due = Math.Max(logon + delay.Seconds, last + 2);
                while (Fmt.Now < due)
                    if (stop.WaitHandle.WaitOne(500)) return;

                // Set even for skipped rows, so they still hold the two-second gap.
                last = Fmt.Now;
                // The user may have enabled, disabled or deleted it while we waited.
                var item = Catalog.Items.FirstOrDefault(i => i.Id == delay.ItemId);
                if (item is not { State: ItemState.Delayed } || db.GetDelay(delay.ItemId) is null)
                {
                    Log.Write($"Delayed start skipped for {delay.Name}: it is no longer delayed.");
                    continue;
                }
                Log.Write(Start(delay.Launch)
                    ? $"Delayed start: {delay.Name}, {Fmt.Now - logon} s after sign-in."
                    : $"Delayed start FAILED for {delay.Name}.");
            }
        }

        /// <summary>Run the recorded command exactly, falling back to the executable directly.</summary>
        static bool Start(Launch launch)
        {
            try
            {
                // The recorded command line is tried first. If it does not start, it is split into
                // file and arguments.
                if (launch.Command is not "")
                {
                    var command = Environment.ExpandEnvironmentVariables(launch.Command);
                    // A non-zero return counts as started.
                    if (Native.StartCommand(command) != 0) return true;
                    var (file, args) = CommandLine.Split(command);
                    if (file is null) return false;
                    launch = new Launch { File = file, Arguments = args };
                }
                var psi = new System.Diagnostics.ProcessStartInfo(Environment.ExpandEnvironmentVariables(launch.File)) { UseShellExecute = true, Arguments = launch.Arguments };
                if (launch.WorkDir is not "" && System.IO.Directory.Exists(launch.WorkDir))
                    psi.WorkingDirectory = launch.WorkDir;
                System.Diagnostics.Process.Start(psi)?.Dispose();
                return true;
            }
            catch (Exception ex) { Log.Write("Start: " + ex.Message); return false; }
        }
    }
}
