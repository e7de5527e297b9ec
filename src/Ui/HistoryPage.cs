/*
 * Builds the History page from the event log in App.Data, one row per event, each with a kind
 * badge, the entry's name, time, source group, publisher and command. Every call to Shown clears
 * and rebuilds the whole list, and a catalog change triggers the same rebuild on the page's
 * dispatcher. Allow and Disable appear only on added entries with no decision yet whose catalog
 * item is still enabled and writable. Either button records a decision against the event, so once
 * the list is rebuilt the row shows that decision instead of the buttons.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Kickoff.Core;
using static Kickoff.Ui.Kit;

namespace Kickoff.Ui;

/// Everything that was added, removed or changed since the first scan, newest first. Each row has the
/// same Allow and Disable buttons the notification has.
public sealed class HistoryPage : PageBase
{
    public override string Title => "History";
    private readonly StackPanel _list = new();
    /// <summary>
    /// Shown collapses this line while its text is empty; the Disable handler hands it to Do as the
    /// place where the outcome is reported.
    /// </summary>
    private readonly TextBlock _note = T("", 12.5, Good, italic: true);
    private readonly TextBlock _since = T("", 12.5, Dim, italic: true);

    public HistoryPage()
    {
        Content = Stack(14,
            Card(Stack(8, _since, _note), 16),
            Titled("Added, removed and changed  ·  newest first", _list));
        // BeginInvoke queues the rebuild on the page's own dispatcher so controls are only touched
        // there; a hidden page skips it and catches up the next time Shown runs.
        Catalog.Changed += () => Dispatcher.BeginInvoke(() => { if (IsVisible) Shown(); });
    }

    public override void Shown()
    {
        // A baseline of 0 means the first scan has not finished, so the page shows the not-yet
        // text instead of a date.
        var baseline = App.Data.BaselineAt();
        _since.Text = (baseline == 0
            ? "Kickoff has not finished its first look at this PC yet."
            : $"Kickoff took stock of this PC's start-up on {Fmt.When(baseline)}. Everything that was already there counts as the starting point; this page lists what has been added, removed or changed since.") + " It checks when you sign in and once an hour.";
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;

        var events = App.Data.Events(500);
        // Clearing first means repeated calls never stack duplicate rows.
        _list.Children.Clear();
        if (events.Count == 0) _list.Children.Add(T("Nothing has been added to or removed from start-up since then.", 12.5, Faint));

        foreach (var e in events)
        {
            // Null when the event's item is no longer in the catalog; the pattern below then fails
            // and the row gets neither buttons nor a decision label.
            var item = Catalog.Items.FirstOrDefault(i => i.Id == e.ItemId);
            var row = new DockPanel { Margin = new(0, 0, 0, 12) };

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top, Margin = new(12, 0, 0, 0) };
            // For example, an added event whose item has since been disabled elsewhere fails the
            // Enabled test and shows no buttons, and with no decision it shows no label either.
            if (e.Kind == "added" && e.Decision == "" && item is { State: ItemState.Enabled, ReadOnly: false })
            {
                var allow = Ghost("Allow");
                var disable = Ghost("Disable");
                allow.Margin = new(0, 0, 6, 0);
                // Calling Shown straight after recording the decision rebuilds the list, so this
                // row turns into "You allowed it".
                allow.Click += (_, _) => { App.Data.Decide(e.Id, "allowed"); Shown(); };
                disable.Click += (_, _) =>
                {
                    // Without a full licence the click only navigates to the Licence page and
                    // nothing is disabled.
                    if (!Licensing.Full) { Navigate?.Invoke("Licence"); return; }
                    // The decision is recorded only when the disable succeeded; after a failure
                    // the event stays undecided and keeps offering both buttons.
                    Do(_note, () => { var r = Actions.Disable(App.Data, item); if (r.Ok) App.Data.Decide(e.Id, "disabled"); return r; });
                };
                buttons.Children.Add(allow); buttons.Children.Add(disable);
            }
            else if (e.Decision != "")
            {
                // Any decision other than "allowed" reads as disabled.
                buttons.Children.Add(T(e.Decision == "allowed" ? "You allowed it" : "You disabled it", 12, Faint));
            }
            // The docked children must be added before the text stack, because DockPanel lets the
            // last child fill whatever space the right and left docks leave.
            DockPanel.SetDock(buttons, Dock.Right);
            row.Children.Add(buttons);

            // Any kind other than added or removed is labelled as a changed command.
            var (chip, fg) = e.Kind switch { "added" => ("Added", Accent), "removed" => ("Removed", Grey), _ => ("Command changed", Watch) };
            var badge = Chip(chip, fg);
            badge.VerticalAlignment = VerticalAlignment.Top;
            badge.Margin = new(0, 1, 12, 0);
            badge.MinWidth = 70;
            DockPanel.SetDock(badge, Dock.Left);
            row.Children.Add(badge);

            var command = T(e.Command, 12, Dim, italic: true);
            command.FontFamily = new("Consolas");
            row.Children.Add(Stack(2,
                T(e.Name, 13.5, bold: true),
                T(Fmt.When(e.Ts) + "  ·  " + Src.Group(e.Source) + (e.Publisher == "" ? "" : "  ·  " + e.Publisher), 12, Dim),
                command));
            _list.Children.Add(row);
        }
    }
}
