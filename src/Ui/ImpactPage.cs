/*
 * Builds three pages of the app window: the measured cost of start-up entries alongside Windows's
 * own boot records, the ordered list of delayed starts, and the log of changes with their undo
 * buttons. Each page builds its controls once in the constructor, and its Shown method rebuilds
 * the displayed rows from App.Data and Core.Catalog each time it runs. All three re-run Shown on
 * Core.Catalog.Changed, posted through the Dispatcher and only while the page is visible. The
 * delay and change pages write through App.Data or Core.Actions, and action results are reported
 * into a note text block through Do.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Kickoff.Core;

namespace Kickoff.Ui;

/// <summary>
/// What the start-up entries actually cost. Three blocks: what Kickoff measured
/// itself (processor time, reads and writes of each item running in the first
/// minutes after sign-in), the start-ups it measured, and what Windows's own
/// event log says about boot and slow start-ups. None of this is a rating from
/// a list; it is the machine's own clock and counters.
/// </summary>
public sealed class ImpactPage : PageBase
{
    /// <summary>
    /// Holds every block except the lock notice; Shown toggles it against _locked so that only one
    /// of the two is visible at a time.
    /// </summary>
    private readonly StackPanel _body;
    private readonly Stat _count = new("Start-ups measured", 24);
    private readonly Stat _last = new("Last measured", 24);
    private readonly Stat _heaviest = new("Heaviest item", 24);
    /// <summary>
    /// The column order must match the string arrays built in Shown, and column 1 (Impact) is the
    /// one the colour callback tints.
    /// </summary>
    private readonly Table _items = new(
        ("Item", 2.4, false), ("Impact", 0.8, false), ("Processor time", 1.0, true),
        ("Read", 0.9, true), ("Written", 0.9, true), ("Started after sign-in", 1.2, true),
        ("Start-ups", 0.7, true));
    private readonly Table _startups = new(
        ("Signed in", 1.6, false), ("Measured for", 1.0, true), ("Measuring began", 1.4, true),
        ("Items seen running", 1.2, true));
    /// <summary>
    /// The four columns match the four values built for each boot in the event-log continuation in
    /// Shown.
    /// </summary>
    private readonly Table _boots = new(
        ("Boot", 1.6, false), ("Total", 1.0, true), ("To the desktop", 1.0, true),
        ("Settling afterwards", 1.2, true));
    private readonly Table _slow = new(
        ("When", 1.3, false), ("Kind", 1.0, false), ("What", 2.4, false),
        ("Took", 0.8, true), ("Longer than usual", 1.1, true));
    /// <summary>
    /// Shows "Reading…" while the event log is read, then either the problem text returned by
    /// BootEvents.Read or a one-line summary.
    /// </summary>
    private readonly TextBlock _windowsNote = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly Border _locked = Kit.Locked("Measured impact is");
    /// <summary>
    /// Set on the first licensed Shown, so the event log is read at most once per page instance;
    /// later calls refresh only Kickoff's own measurements.
    /// </summary>
    private bool _eventsLoaded;

    public override string Title => "Impact";
    public ImpactPage()
    {
        _body = Kit.Stack(14,
            Kit.Tiles(_count, _last, _heaviest),
            Kit.Card(Kit.T(
                "These are measurements from this PC, not ratings from a list. For the first " +
                "minutes after you sign in, Kickoff's tray helper watches every program that " +
                "has just started and adds up the processor time it used and the data it read " +
                "and wrote. Each figure is the average over the most recent start-ups in which " +
                "the item ran. High is more than 1 s of processor time or 3 MB of I/O; Low is " +
                "under 300 ms and 300 KB; the same boundaries Task Manager uses. An item with " +
                "no figure has not been seen running at a measured start-up yet.", 12.5, Kit.Dim, wrap: true)),
            Kit.Titled($"Measured cost per item  ·  average of up to {Db.RecentStartups} recent start-ups", _items),
            Kit.Titled("Start-ups measured", _startups),
            Kit.Titled("What Windows itself recorded  ·  Diagnostics-Performance event log", Kit.Stack(14,
                _windowsNote, _boots, _slow)));
        Content = Kit.Stack(14, _locked, _body);
        // Catalog changes are posted through the Dispatcher so that Shown runs on the UI thread.
        Core.Catalog.Changed += () => Dispatcher.BeginInvoke(() => { if (IsVisible) Shown(); });
        // Unlike the catalog handler, this calls Shown directly, without going through the
        // Dispatcher.
        Licensing.Changed += () => { if (IsVisible) Shown(); };
    }

    public override void Shown()
    {
        var full = Licensing.Full;
        _locked.Visibility = full ? Visibility.Collapsed : Visibility.Visible;
        _body.Visibility = full ? Visibility.Visible : Visibility.Collapsed;
        // Without the full licence, nothing is queried, not even the event log, so _eventsLoaded
        // stays false until the first licensed showing.
        if (!full) { return; }
        // starts[0] is used as the last measured start-up, so this list is read as newest first.
        var starts = App.Data.Startups(30);
        // Impact entries with no catalog item are dropped below, so every names[...] lookup that
        // follows finds its key; ToDictionary throws if two items share an Id.
        var names = Core.Catalog.Items.ToDictionary(i => i.Id, i => i.Name);
        // Sorted by processor time, so "Heaviest item" means the most CPU, not the most I/O.
        var costs = Core.Catalog.Impact
            .Where(c => names.ContainsKey(c.Key))
            .OrderByDescending(c => c.Value.CpuMs)
            .ToList();
        // With no start-ups yet, the tile shows 0 with a hint as its second line.
        _count.Set($"{starts.Count}", starts.Count == 0 ? "the first one is measured the next time you sign in" : null);
        _last.Set(starts.Count == 0 ? "Not yet" : Core.Fmt.Local(starts[0].LogonTs).ToString("d MMM, HH:mm"),
            starts.Count == 0 ? null : $"{starts[0].Items} items seen running");
        _heaviest.Set(costs.Count == 0 ? "–" : names[costs[0].Key], costs.Count == 0 ? null : costs[0].Value.Numbers);
        // The start column clamps negative values to 0 and shows whole seconds, so StartMs 12400
        // gives "12 s". The colour callback indexes costs with the row number r, which works
        // because the rows were built from costs in the same order.
        _items.SetRows(costs.Select(c => new[]
            {
                names[c.Key],
                c.Value.Level,
                Core.Fmt.Cpu(c.Value.CpuMs),
                Core.Fmt.Size(c.Value.ReadBytes),
                Core.Fmt.Size(c.Value.WriteBytes),
                $"{Math.Max(0, c.Value.StartMs) / 1000.0:0} s",
                c.Value.Startups.ToString()
            }).ToList(),
            (r, c) => c == 1 ? Kit.ImpactColor(costs[r].Value.Level) : null,
            "Not measured yet. Kickoff measures a start-up only while it is happening, " +
            "so the first figures appear after the next time you restart or sign in with Kickoff's tray helper enabled.");
        // One row per start-up from the same list as the tiles; BeganAfter is shown in seconds.
        _startups.SetRows(starts.Select(s => new[]
        {
            Core.Fmt.When(s.LogonTs), Core.Fmt.Span(s.Secs), $"{s.BeganAfter} s after sign-in", $"{s.Items}"
        }).ToList(), empty: "None yet.");
        // Boot events are read only once; the remaining code runs on the first licensed showing
        // only.
        if (_eventsLoaded) { return; }
        _eventsLoaded = true;
        _windowsNote.Text = "Reading…";
        // Read(400) runs on the thread pool and its result is posted back to the UI thread.
        // Because of OnlyOnRanToCompletion, a faulted or cancelled read updates nothing, and since
        // _eventsLoaded is already true, no second read is tried.
        Task.Run(() => Core.BootEvents.Read(400)).ContinueWith(t => Dispatcher.BeginInvoke(() =>
        {
            var (boots, degradations, problem) = t.Result;
            // A non-null problem replaces the note entirely; otherwise the text depends on whether
            // either list has entries.
            _windowsNote.Text = problem ?? (boots.Count + degradations.Count == 0
                ? "Windows has not recorded any start-up performance events on this PC."
                : "Windows times every boot and notes what it found slow. These are its figures, " +
                  "not Kickoff's, and they cover the whole boot rather than the minutes after sign-in.");
            // Both tables are hidden when there is a problem or no events, but their rows are
            // still set below.
            _boots.Visibility = _slow.Visibility = problem == null && boots.Count + degradations.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            // Shows at most the first 8 boots as returned by Read, and at most 25 slow items
            // below.
            _boots.SetRows(boots.Take(8).Select(b => new[]
                { Core.Fmt.When(b.Ts), Core.Fmt.Cpu(b.BootMs), Core.Fmt.Cpu(b.MainPathMs), Core.Fmt.Cpu(b.PostBootMs) }).ToList(),
                empty: "No boot timings recorded.");
            _slow.SetRows(degradations.Take(25).Select(d => new[]
                { Core.Fmt.When(d.Ts), d.Kind, d.Name, Core.Fmt.Cpu(d.TotalMs), Core.Fmt.Cpu(d.DegradedMs) }).ToList(),
                empty: "Windows has not flagged anything for slowing start-up.");
        }), TaskContinuationOptions.OnlyOnRanToCompletion);
    }
}

/// <summary>The delayed-start list: what waits and for how long.</summary>
public sealed class DelaysPage : PageBase
{
    private readonly StackPanel _list = new();
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good, wrap: true);
    private readonly TextBlock _warning = Kit.T("", 12.5, Kit.Watch, wrap: true);

    public override string Title => "Delayed start";
    public DelaysPage()
    {
        Content = Kit.Stack(14,
            Kit.Card(Kit.T(
                "A delayed item's own start-up entry is switched off, and Kickoff's tray " +
                "helper starts it the chosen number of seconds after you sign in, so the " +
                "desktop is ready sooner. Items start in the order below; when two are due " +
                "at the same moment, the upper one goes first. To delay an item, open it on " +
                "the Startup items page.", 12.5, Kit.Dim, wrap: true)),
            _warning,
            Kit.Titled("Start order", _list),
            _note
        );
        Core.Catalog.Changed += () => Dispatcher.BeginInvoke(() => { if (IsVisible) Shown(); });
    }

    public override void Shown()
    {
        var delays = App.Data.Delays();
        // The warning appears only when something is delayed and autostart is off; an empty text
        // hides the block.
        _warning.Text = delays.Count > 0 && !SettingsPage.AutostartOn()
            ? "Kickoff is not set to start when you sign in, so these items will not be started. Turn it on in Settings."
            : "";
        _warning.Visibility = _warning.Text == "" ? Visibility.Collapsed : Visibility.Visible;
        _list.Children.Clear();
        if (delays.Count == 0)
        {
            _list.Children.Add(Kit.T("Nothing is delayed.", 12.5, Kit.Faint));
        }
        // The rows follow the order of the list from App.Data.Delays(), and that order is the
        // start order shown to the user.
        for (var n = 0; n < delays.Count; n++)
        {
            var d = delays[n];
            // A copy of n for the closures, because the for loop's variable is shared across
            // iterations and would read delays.Count by the time of the click.
            int index = n;
            var up = Kit.Ghost("▲");
            var down = Kit.Ghost("▼");
            var back = Kit.Ghost("Start normally again");
            // The first row cannot move up and the last cannot move down, which keeps Swap's
            // indexes in range.
            up.IsEnabled = n > 0;
            down.IsEnabled = n < delays.Count - 1;
            // Swap receives this same list instance, so it reorders the snapshot taken when the
            // page was last shown.
            up.Click += (_, _) => Swap(delays, index, index - 1);
            down.Click += (_, _) => Swap(delays, index, index + 1);
            back.Click += (_, _) =>
            {
                // The item is looked up at click time; if it is no longer in the catalog, the
                // click does nothing.
                var item = Core.Catalog.Find(d.ItemId);
                if (item != null)
                {
                    Do(_note, () => Core.Actions.Enable(App.Data, item));
                }
            };
            var row = new DockPanel { Margin = new Thickness(0, n == 0 ? 0 : 8, 0, 0) };
            var buttons = Kit.Strip(6, up, down, back);
            DockPanel.SetDock(buttons, Dock.Right);
            row.Children.Add(buttons);
            var number = Kit.T($"{n + 1}.", 13, Kit.Dim);
            number.Width = 30;
            number.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(number, Dock.Left);
            row.Children.Add(number);
            row.Children.Add(Kit.Stack(2,
                Kit.T(d.Name, 13.5, null, bold: true),
                Kit.T($"{d.Seconds} seconds after sign-in", 12, Kit.Dim)));
            _list.Children.Add(row);
        }
    }

    private void Swap(List<Core.DelayRow> delays, int a, int b)
    {
        // Use the list's own positions as the order, so duplicated order
        // numbers cannot make the swap a no-op.
        for (var i = 0; i < delays.Count; i++)
        {
            // Example: stored orders 1, 1, 2 become 1, 2, 3, and swapping indexes 0 and 1 then
            // gives 2, 1, 3, which is a real change.
            delays[i].Ord = i + 1;
        }
        (delays[a].Ord, delays[b].Ord) = (delays[b].Ord, delays[a].Ord);
        foreach (var d in delays)
        {
            // Every row is saved, not only the two swapped, so that the renumbering is stored as
            // well.
            App.Data.SetDelay(d.ItemId, d);
        }
        // Rebuilds the list from App.Data, so the buttons and captured indexes match the new
        // order.
        Shown();
    }
}

/// <summary>One line per change Kickoff made, and how to put it back.</summary>
public sealed class ChangesPage : PageBase
{
    private readonly StackPanel _list = new();
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good, wrap: true);
    private readonly TextBlock _summary = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly Button _restore;

    public override string Title => "Changes";

    public ChangesPage()
    {
        _restore = new Button { Content = "Restore everything to how it was", HorizontalAlignment = HorizontalAlignment.Left };
        _restore.Click += (_, _) =>
        {
            // n is the count of rows from Changes(true); it is quoted in the confirmation, and at
            // zero the note reports the refusal without a prompt.
            var n = App.Data.Changes(true).Count;
            if (n == 0)
            {
                Kit.Say(_note, Core.ActionResult.Fail("There is nothing to restore: no change is in force."));
                return;
            }
            // The noun is pluralised from n: 1 gives "change", 3 gives "changes".
            if (!Kit.Confirm(this,
                    $"Undo all {n} change{(n == 1 ? "" : "s")} Kickoff has made that are still in force?\n\n" +
                    "Every item goes back to exactly how it was before Kickoff touched it. Windows will ask for an administrator if any of them is machine-wide."))
            {
                return;
            }
            Do(_note, () => Core.Actions.RestoreAll(App.Data));
        };
        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(12,
                Kit.T("Every change Kickoff makes is written here first, with the exact value that was there before. " +
                    "Undo puts one change back; the button below puts back all of them.", 12.5, Kit.Dim, wrap: true),
                _restore,
                _summary,
                _note)),
            Kit.Titled("Undo log  ·  newest first", _list)
        );
        Core.Catalog.Changed += () => Dispatcher.BeginInvoke(() => { if (IsVisible) Shown(); });
    }

    public override void Shown()
    {
        var rows = App.Data.Changes(false);
        // Undone is zero while a change is in force and otherwise holds when it was undone.
        // Example: 5 rows with 2 undone gives "3 changes in force, 2 undone."
        var inForce = rows.Count(c => c.Undone == 0);
        // The note stays hidden until an action result has put text into it.
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
        _summary.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        _summary.Text = rows.Count == 0
            ? ""
            : $"{inForce} change{(inForce == 1 ? "" : "s")} in force, {rows.Count - inForce} undone.";
        _list.Children.Clear();
        if (rows.Count == 0)
        {
            _list.Children.Add(Kit.T("Kickoff has not changed anything on this PC.", 12.5, Kit.Faint));
        }
        // At most 300 rows are drawn, but the summary above counts every row.
        foreach (var change in rows.Take(300))
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            Button undo = Kit.Ghost("Undo");
            // The handler captures this row's change; the button is placed only when the change is
            // still in force.
            undo.Click += (_, _) => Do(_note, () => Core.Actions.Undo(App.Data, change));
            // A change already undone leaves nothing to undo: say when it was
            // rather than offering the same button again.
            FrameworkElement right = change.Undone != 0
                ? Kit.T($"Undone {Core.Fmt.When(change.Undone)}", 12, Kit.Faint)
                : undo;
            right.VerticalAlignment = VerticalAlignment.Top;
            right.Margin = new Thickness(12, 0, 0, 0);
            DockPanel.SetDock(right, Dock.Right);
            row.Children.Add(right);
            // Undone changes are drawn at reduced opacity.
            var text = new StackPanel { Opacity = change.Undone != 0 ? 0.6 : 1 };
            text.Children.Add(Kit.T($"{change.Action}: {change.Name}", 13.5, null, bold: true));
            text.Children.Add(Kit.T(Core.Fmt.When(change.Ts), 12, Kit.Dim));
            // Each operation of the change gets its own monospaced line from Ops.Describe.
            foreach (var op in change.Ops)
            {
                var line = Kit.T(Core.Ops.Describe(op), 12, Kit.Dim, wrap: true);
                line.FontFamily = new FontFamily("Consolas");
                line.Margin = new Thickness(0, 3, 0, 0);
                text.Children.Add(line);
            }
            row.Children.Add(text);
            _list.Children.Add(row);
        }
    }
}
