/*
 * Builds the startup-items page: summary tiles, a search box, four filter combos and a toggle for
 * read-only components above a list of rows built from Catalog.Items. Rebuild recomputes the
 * tiles, the publisher choices, the failure notice and the rows, taking the filtered and sorted
 * list from Visible. Each row is made by Row, and only the entry whose id is in _open is expanded
 * through Detail and Buttons. Catalogue, licence and theme events set _dirty, and Rebuild clears
 * it. _filling stops filter handlers from rebuilding while code changes the combos, and _alone
 * narrows the list to one entry until the search changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Kickoff.Core;

namespace Kickoff.Ui;

/// <summary>
/// Everything that starts with Windows, in one place: name, publisher, source,
/// measured start-up impact and state.
/// The measured impact is shown only with the full version, and exporting needs it too.
/// </summary>
public sealed class ItemsPage : PageBase
{
    /// <summary>
    /// Visible compares these by index: 0 means no filter, Sources names are matched against
    /// Src.Group, and Impacts[4] is the level given to unmeasured items, so reordering an array
    /// changes what each choice filters.
    /// </summary>
    private static readonly string[] Sources = { "All sources", "Registry", "Startup folder", "Scheduled task", "Service", "Store app" };
    /// <summary>
    /// The state filter in Visible switches on indexes 1 to 4 of this array, so the order here
    /// decides which test each choice applies.
    /// </summary>
    private static readonly string[] States = { "Any state", "Enabled", "Disabled", "Delayed", "Broken" };
    private static readonly string[] Impacts = { "Any impact", "High", "Medium", "Low", "Not measured yet" };
    private const string AnyPublisher = "All publishers";

    public override string Title => "Startup items";

    // The summary tiles, so a person can see where they stand before reading the list.
    private readonly Stat _enabled = new("Start with Windows", 24), _disabled = new("Disabled", 24), _delayed = new("Delayed", 24), _broken = new("Broken entries", 24);

    // Search box; its placeholder is an ordinary TextBlock laid over it.
    private readonly TextBox _search = new() { Width = 260, TextAlignment = TextAlignment.Left };
    private readonly ComboBox _source = Combo(Sources);
    private readonly ComboBox _state = Combo(States);
    private readonly ComboBox _impact = Combo(Impacts);
    /// <summary>
    /// Unlike the other filters, its entries are not fixed: Rebuild fills it from the publishers in
    /// the catalogue.
    /// </summary>
    private readonly ComboBox _publisher = new() { MinWidth = 170, MaxWidth = 260 };
    /// <summary>
    /// Unchecked, read-only entries are hidden, except those whose source is Store. Reveal ticks it
    /// when the entry it opens is read-only.
    /// </summary>
    private readonly CheckBox _windows = Kit.Check("Show Windows and driver components (read-only)");
    private readonly StackPanel _list = new();
    /// <summary>
    /// Holds the outcome of refresh, export and item actions. It stays collapsed until Do,
    /// ExportCsv or Rebuild finds text to show.
    /// </summary>
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good, false, true);
    private readonly TextBlock _count = Kit.T("", 12, Kit.Faint, false, false);
    private readonly TextBlock _trouble = Kit.T("", 12.5, Kit.Watch, false, true);
    private readonly Border _locked = Kit.Locked("Managing start-up items is");

    /// <summary>
    /// Starts true so the first Shown builds the list.
    /// </summary>
    private bool _dirty = true;
    /// <summary>
    /// True while code sets combo selections, so their SelectionChanged handlers skip Rebuild.
    /// </summary>
    private bool _filling;
    private string? _open;         // the entry whose detail is shown
    private string? _alone;        // the one entry a reveal narrowed the list to, until the search changes
    /// <summary>
    /// Null until the first Shown. It is then set to an empty list while the background read runs,
    /// so the read starts once and Detail sees no records until it completes.
    /// </summary>
    private List<Degradation>? _slow;   // slow-start reports, read once

    public ItemsPage()
    {
        var refresh = Kit.Ghost("Refresh");
        // This handler runs no scan itself; it hands a fixed success result to Do, which shows the
        // note.
        refresh.Click += (_, _) => Do(_note, () => ActionResult.Done("List refreshed."));
        var csv = Kit.Ghost("Export to CSV");
        csv.Click += (_, _) => ExportCsv();

        // Search with a placeholder: a TextBlock on top of the box, hidden while there is text.
        var hint = Kit.T("Search name, publisher or command", 12, Kit.Faint, false, false);
        // Not hit-testable, so clicks pass through the placeholder to the TextBox beneath it in
        // the same Grid cell.
        hint.IsHitTestVisible = false;
        hint.Margin = new Thickness(10, 0, 0, 0);
        hint.VerticalAlignment = VerticalAlignment.Center;
        var box = new Grid { Width = 260 };
        box.Children.Add(_search);
        box.Children.Add(hint);
        // Any text change clears _alone. That includes Reveal's own assignment to _search.Text,
        // which is why Reveal sets _alone only after setting the text.
        _search.TextChanged += (_, _) => { hint.Visibility = _search.Text == "" ? Visibility.Visible : Visibility.Collapsed; _alone = null; Rebuild(); };

        // Top line: the actions docked to the right, the search box on the left.
        var top = new DockPanel();
        var actions = Kit.Strip(8, refresh, csv);
        // The docked actions are added before the search box because the DockPanel gives the
        // remaining space to its last child.
        DockPanel.SetDock(actions, Dock.Right);
        top.Children.Add(actions);
        box.HorizontalAlignment = HorizontalAlignment.Left;
        top.Children.Add(box);

        // Filter row.
        var filters = new WrapPanel();
        foreach (var combo in new[] { _source, _state, _impact, _publisher })
        {
            combo.Margin = new Thickness(0, 0, 8, 0);
            filters.Children.Add(combo);
        }
        // Filter changes rebuild the list only when the user makes them; code that sets the
        // selections raises _filling first.
        foreach (var combo in new[] { _source, _state, _impact, _publisher })
            combo.SelectionChanged += (_, _) => { if (!_filling) Rebuild(); };
        _windows.Click += (_, _) => Rebuild();

        // AnyPublisher is the only choice until the first Rebuild adds the catalogue's publishers.
        _publisher.Items.Add(AnyPublisher);
        _publisher.SelectedIndex = 0;

        _trouble.Visibility = Visibility.Collapsed;
        var footer = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        DockPanel.SetDock(_count, Dock.Right);
        footer.Children.Add(_count);
        footer.Children.Add(_windows);

        Content = Kit.Stack(14,
            Kit.Tiles(_enabled, _disabled, _delayed, _broken),
            _locked,
            top,
            filters,
            _trouble,
            _note,
            Kit.Card(Kit.Stack(6, footer, _list), padding: 14));
        // The note starts hidden once it is in the layout; it becomes visible when an action or
        // export reports something.
        _note.Visibility = Visibility.Collapsed;

        // The catalogue changes on a background thread; repaint on the UI thread.
        Catalog.Changed += () => Dispatcher.BeginInvoke(new Action(() => { _dirty = true; if (IsVisible) Rebuild(); }));
        // Unlike the catalogue handler above, this one and the theme handler call Rebuild
        // directly, without the Dispatcher.
        Licensing.Changed += () => { _dirty = true; if (IsVisible) Rebuild(); };
        Kit.ThemeChanged += () => { _dirty = true; if (IsVisible) Rebuild(); };
    }

    public override void Shown()
    {
        if (_dirty) Rebuild();
        // The read is started only once per page. On failure, the continuation does not run, so
        // _slow stays the empty list and no retry happens because it is no longer null.
        if (_slow == null)      // why an impact is higher: Windows' own records of what was slow (free users see it too)
        {
            _slow = new List<Degradation>();
            // BootEvents.Read runs on a worker thread. Its result is assigned through the
            // Dispatcher so _slow is only changed on the UI thread.
            Task.Run(() => BootEvents.Read(400).degradations).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() => { _slow = t.Result; })), TaskContinuationOptions.OnlyOnRanToCompletion);
        }
    }

    /// <summary>
    /// Every filter built here starts at index 0, its "any" option.
    /// </summary>
    private static ComboBox Combo(string[] options)
    {
        var box = new ComboBox { MinWidth = 140 };
        foreach (var option in options) box.Items.Add(option);
        box.SelectedIndex = 0;
        return box;
    }

    /// <summary>Open this page with one item expanded. With <paramref name="alone"/> the search narrows to exactly that entry.</summary>
    public void Reveal(string? itemId, bool alone = false)
    {
        // Set before Rebuild so the matching row is built expanded.
        _open = itemId;
        _filling = true;
        // The chained assignment puts all four combos on their first option. _filling turns four
        // rebuilds into none, and index 0 of the publisher combo is AnyPublisher.
        _source.SelectedIndex = _state.SelectedIndex = _impact.SelectedIndex = _publisher.SelectedIndex = 0;
        _filling = false;
        var one = Catalog.Items.FirstOrDefault(i => i.Id == itemId);
        // With alone and a known id, the search becomes the entry's name; otherwise it is cleared.
        // For an unknown id, one is null, _alone ends up null and no row matches _open.
        _search.Text = alone && one != null ? one.Name : "";
        _alone = alone ? one?.Id : null;
        // Setting IsChecked from code raises no Click, so the Rebuild below is what applies the
        // changed toggle.
        if (one is { ReadOnly: true }) _windows.IsChecked = true;
        Rebuild();
    }

    private void ExportCsv()
    {
        // Exporting needs the full licence; without it, the user is sent to the licence page.
        if (!Licensing.Full) { Kit.Navigate?.Invoke("Licence"); return; }
        // A null path means the user cancelled the file dialog.
        var path = Kit.AskCsvFile("kickoff-startup");
        if (path == null) return;
        try
        {
            // Exports exactly the rows the current search, filters and order produce. The returned
            // count is shown with thousands separators.
            var n = Export.Items(Visible(), Catalog.Impact, path);
            Kit.Say(_note, ActionResult.Done($"Saved {n:N0} items."));
        }
        catch (Exception e) { Kit.Say(_note, ActionResult.Fail("Could not save: " + e.Message, false)); }
        _note.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Null both without the full licence and for unmeasured items. Unlicensed users therefore get
    /// no impact ordering, and the impact filter treats every item as "Not measured yet".
    /// </summary>
    private static ImpactAvg? Cost(StartupItem it) => Licensing.Full && Catalog.Impact.TryGetValue(it.Id, out var r) ? r : null;

    /// <summary>
    /// Applies the toggle, source, state, impact, publisher, _alone and search filters in turn. The
    /// search is a case-insensitive substring match across name, publisher, command, target and
    /// description; for example, "update" matches any entry whose command line contains "Update".
    /// </summary>
    private List<StartupItem> Visible()
    {
        var query = _search.Text.Trim();
        var publisher = _publisher.SelectedItem as string ?? AnyPublisher;
        var showWindows = _windows.IsChecked == true;
        var sourceIndex = _source.SelectedIndex;
        var stateIndex = _state.SelectedIndex;
        var impactIndex = _impact.SelectedIndex;

        // The impact filter compares the measured level with the chosen label, so index 4 keeps
        // exactly the items without a figure. Ordering relies on false sorting before true:
        // editable entries first, broken before working, and enabled or delayed before disabled.
        // Then comes the highest CpuMs, with -1 putting unmeasured items last, and finally name.
        return Catalog.Items
            .Where(it => showWindows || !it.ReadOnly || it.Source == Src.Store)
            .Where(it => sourceIndex <= 0 || Src.Group(it.Source) == Sources[sourceIndex])
            .Where(it => stateIndex switch
            {
                1 => it.State == ItemState.Enabled && !it.Broken,
                2 => it.State == ItemState.Disabled,
                3 => it.State == ItemState.Delayed,
                4 => it.Broken,
                _ => true,
            })
            .Where(it => impactIndex <= 0 || (Cost(it)?.Level ?? Impacts[4]) == Impacts[impactIndex])
            .Where(it => publisher == AnyPublisher || PublisherOf(it) == publisher)
            .Where(it => _alone == null || it.Id == _alone)
            .Where(it => query == "" || $"{it.Name}\n{it.Publisher}\n{it.Command}\n{it.Target}\n{it.Description}".Contains(query, StringComparison.OrdinalIgnoreCase))
            // Things to act on come first; among those, the heaviest measured impact first.
            .OrderBy(it => it.ReadOnly).ThenByDescending(it => it.Broken).ThenBy(it => it.State == ItemState.Disabled)
            .ThenByDescending(it => Cost(it)?.CpuMs ?? -1)
            .ThenBy(it => it.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>The publisher, called unknown rather than blank.</summary>
    private static string PublisherOf(StartupItem it)
        => it.Publisher != "" ? it.Publisher : "Unknown publisher";

    /// <summary>
    /// Clears _dirty first, then rebuilds everything from the current catalogue, so each call
    /// redraws every row.
    /// </summary>
    private void Rebuild()
    {
        _dirty = false;
        // The locked banner is shown exactly when the full licence is absent.
        _locked.Visibility = Licensing.Full ? Visibility.Collapsed : Visibility.Visible;

        // Everything a person can open and change; the protected ones sit underneath.
        var all = Catalog.Items.Where(i => !i.ReadOnly || i.Source == Src.Store).ToList();
        // The tiles count the editable entries plus Store ones and ignore the filters. The enabled
        // count leaves out broken entries. A ScannedAt of 0 means no scan has finished, so the
        // subtitle reads "reading…".
        _enabled.Set(all.Count(i => i.State == ItemState.Enabled && !i.Broken).ToString(),
                     Catalog.ScannedAt == 0 ? "reading…" : $"of {all.Count} that you can change");
        _disabled.Set(all.Count(i => i.State == ItemState.Disabled).ToString());
        _delayed.Set(all.Count(i => i.State == ItemState.Delayed).ToString(), "started later, on purpose", all.Any(i => i.State == ItemState.Delayed) ? Kit.Blue : null);
        var broken = all.Count(i => i.Broken);
        // The subtitle and warning colour appear only when at least one entry is broken.
        _broken.Set(broken.ToString(), broken == 0 ? null : "the file they point at is gone", broken == 0 ? null : Kit.Bad);

        // Publishers: rebuilt only when the list has changed; a choice that is still there is kept.
        var publisher = _publisher.SelectedItem as string ?? AnyPublisher;
        // Publishers come only from the entries counted in the tiles. A blank publisher becomes
        // "Unknown publisher", the list is sorted by culture, and AnyPublisher is put first.
        var publishers = all.Select(PublisherOf).Distinct().OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase).Prepend(AnyPublisher).ToList();
        // The combo is refilled only when the list differs. _filling keeps the changes from
        // calling Rebuild again through SelectionChanged.
        if (!publishers.SequenceEqual(_publisher.Items.Cast<string>()))
        {
            _filling = true;
            _publisher.Items.Clear();
            foreach (var p in publishers) _publisher.Items.Add(p);
            // A previous choice that still exists stays selected; otherwise the filter falls back
            // to all publishers.
            _publisher.SelectedItem = publishers.Contains(publisher) ? publisher : AnyPublisher;
            _filling = false;
        }

        // Names each failed source once, by its group label.
        _trouble.Text = Catalog.Failed.Count == 0 ? ""
            : "Could not be read this time, so they are missing below: " + string.Join(", ", Catalog.Failed.Select(Src.Group).Distinct()) + ". The reason is in the log.";
        _trouble.Visibility = _trouble.Text == "" ? Visibility.Collapsed : Visibility.Visible;
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;

        var visible = Visible();
        // Blank until a scan has finished; afterwards it shows the row count and the scan time as
        // local hours and minutes.
        _count.Text = Catalog.ScannedAt == 0 ? "" : $"{visible.Count} shown  ·  checked {Fmt.Local(Catalog.ScannedAt):HH:mm}";

        // Rows are recreated on every rebuild, so per-row state such as a hover tint does not
        // survive.
        _list.Children.Clear();
        if (visible.Count == 0)
        {
            // Tells apart "no scan yet" from "filters removed everything".
            var empty = Kit.T(Catalog.ScannedAt == 0 ? "Reading what starts with Windows…" : "Nothing matches the search and filters.", 12.5, Kit.Faint, false, false);
            empty.Margin = new Thickness(0, 12, 0, 6);
            _list.Children.Add(empty);
        }

        foreach (var item in visible) _list.Children.Add(Row(item));
    }

    // Columns: icon | name and publisher | source | measured impact | status.
    private UIElement Row(StartupItem it)
    {
        var grid = new Grid();
        // A weight of 0 marks the fixed 38-pixel icon column. The rest share the width by weight;
        // for example, the name column gets 2.6 of 7, about 37%.
        foreach (var w in new double[] { 0, 2.6, 1.5, 1.9, 1 })
        {
            if (w == 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });  // the icon
            else grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
        }

        void Place(UIElement e, int col) { Grid.SetColumn(e, col); grid.Children.Add(e); }

        // Without an icon, a glyph from the Segoe MDL2 Assets font is shown, with a different
        // glyph and colour for broken entries.
        if (it.Icon != null)
            Place(new Image { Source = it.Icon, Width = 22, Height = 22, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center }, 0);
        else
            Place(new TextBlock
            {
                Text = it.Broken ? "\uE7BA" : "\uE74C",
                FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 18,
                Foreground = it.Broken ? Kit.Bad : Kit.Faint, VerticalAlignment = VerticalAlignment.Center,
            }, 0);

        var title = new DockPanel { LastChildFill = true, HorizontalAlignment = HorizontalAlignment.Left };
        // Chips dock right and are added before the name, so the name, as last child, takes the
        // space left over.
        void Chip(string text, SolidColorBrush color)
        {
            var chip = Kit.Chip(text, color);
            chip.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(chip, Dock.Right);
            title.Children.Add(chip);
        }
        if (it.ReadOnly) Chip("Read-only", Kit.Grey);
        if (it.Self) Chip("Kickoff itself", Kit.Accent);
        if (it.Security) Chip("Security software", Kit.Watch);
        title.Children.Add(Kit.T(it.Name, 13.5, it.ReadOnly ? Kit.Dim : null, true, false));

        // Only unsigned and invalid signatures add text. The warning colour is used for invalid or
        // missing ones.
        var publisher = PublisherOf(it) + (it.Sign == SignState.Unsigned ? "  ·  not signed" : it.Sign == SignState.Invalid ? "  ·  signature not valid" : "");
        var nameCell = Kit.Stack(2, title, Kit.T(publisher, 12, it.Sign is SignState.Invalid or SignState.Missing ? Kit.Watch : Kit.Dim, false, false));
        nameCell.Margin = new Thickness(0, 0, 16, 0);
        nameCell.ToolTip = it.Name;     // the full name when the column truncates it
        Place(nameCell, 1);

        var src = Kit.T(it.SourceLabel, 12, Kit.Dim, false, false);
        src.VerticalAlignment = VerticalAlignment.Center;
        Place(src, 2);

        Place(ImpactCell(it), 3);
        Place(Kit.Chip(it.StateLabel, Kit.StateColor(it)), 4);

        // A transparent rather than empty background makes the whole header receive mouse clicks
        // and hover events.
        var head = new Border
        {
            Child = grid, Padding = new Thickness(6, 9, 6, 9),
            Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand,
            CornerRadius = new CornerRadius(6),
        };

        // The detail content is created only when the row is open.
        var detail = new Border { Visibility = Visibility.Collapsed };
        void Open(bool open)
        {
            detail.Child = open ? Detail(it) : null;
            detail.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            // Only the header carries the row's tint, so the detail keeps the page's own background.
            head.Background = open ? Kit.Panel2 : Brushes.Transparent;
        }

        // Clicking toggles _open and rebuilds. Since _open holds one id, opening a row closes any
        // other.
        head.MouseLeftButtonUp += (_, _) => { _open = _open == it.Id ? null : it.Id; Rebuild(); };
        // Hover tints only closed rows, so an open row keeps its Panel2 background. The "Hover"
        // brush is looked up when hovering, so it follows the current theme.
        head.MouseEnter += (_, _) => { if (_open != it.Id) head.Background = (Brush)Application.Current.Resources["Hover"]; };
        head.MouseLeave += (_, _) => { if (_open != it.Id) head.Background = Brushes.Transparent; };

        if (_open == it.Id) Open(true);

        return new Border
        {
            BorderBrush = Kit.Line, BorderThickness = new Thickness(0, 1, 0, 0),
            Child = Kit.Stack(0, head, detail),
        };
    }

    /// <summary>
    /// Shows a licence notice when unlicensed, the level chip and figures when measured, and
    /// otherwise why there is no figure.
    /// </summary>
    private static UIElement ImpactCell(StartupItem it)
    {
        if (!Licensing.Full)
            return Centered(Kit.T("Needs a licence", 12, Kit.Faint, false, false));
        if (Catalog.Impact.TryGetValue(it.Id, out var r))
        {
            var wrap = Kit.Strip(8, Kit.Chip(r.Level, Kit.ImpactColor(r.Level)),
                                    Kit.T(r.Numbers, 12, Kit.Dim, false, false));
            return Centered(wrap);
        }
        return Centered(Kit.T(it.SharedHost ? "Shares a Windows process" : "Not measured yet", 12, Kit.Faint, false, false));
    }

    private static UIElement Centered(FrameworkElement e) { e.VerticalAlignment = VerticalAlignment.Center; return e; }

    private UIElement Detail(StartupItem it)
    {
        var rows = new List<string[]>
        {
            new[] { "Command line", it.Command },
            new[] { "File", it.Target ?? "Could not be worked out from the command" },
            new[] { "File exists", it.Target == null ? "Unknown" : (it.Exists ? "Yes" : "No: this entry is broken") },
            new[] { "Publisher", PublisherOf(it) + (it.Description == "" ? "" : "  ·  " + it.Description) },
            new[] { "Signed", Export.SignText(it) + (it.Signer == "" ? "" : ", by " + it.Signer) },
            new[] { "Comes from", $"{it.SourceLabel}  ·  {it.Location}" },
        };
        // Trigger and run-as rows appear only when those values are non-empty.
        if (it.Trigger != "") rows.Add(new[] { "Runs", it.Trigger });
        if (it.RunAs != "") rows.Add(new[] { "Runs as", it.RunAs });
        rows.Add(new[] { "State", StateText(it) });
        // A FirstSeen of 0 or less is shown as a dash.
        rows.Add(new[] { "First seen", it.FirstSeen > 0 ? Fmt.When(it.FirstSeen) : "–" });
        rows.Add(new[] { "Measured impact", ImpactText(it) });
        // While the boot-record read is still running, _slow is the empty list, and this row does
        // not appear.
        if (_slow != null)   // Windows' own records of this entry slowing start-up
        {
            var why = BootEvents.For(it, _slow);
            if (why is { Count: > 0 })
                rows.Add(new[] { "Windows recorded", $"Windows flagged it for slowing start-up {why.Count} time{(why.Count == 1 ? "" : "s")}, most recently on {Fmt.Local(why[0].Ts):d MMM yyyy}: it took {Fmt.Cpu(why[0].TotalMs)}, {Fmt.Cpu(why[0].DegradedMs)} longer than usual." });
        }

        // Two columns with blank headers, weighted 1 to 4.2.
        var tbl = new Table(("", 1d, false), ("", 4.2d, false));
        // The label column is dimmed, and the "File exists" value turns red for broken entries.
        tbl.SetRows(rows, (r, c) => c == 0 ? Kit.Dim : rows[r][0] == "File exists" && it.Broken ? Kit.Bad : Kit.Fg, "Nothing to show yet.", true);

        var body = new StackPanel();

        // A couple of sentences instead of a warning triangle, where one is useful.
        void Note(string text, SolidColorBrush color)
        {
            var t = Kit.T(text, 12.5, color, false, true);
            t.Margin = new Thickness(0, 0, 0, 8);
            body.Children.Add(t);
        }
        if (it.Broken) Note("The file this entry points at no longer exists, so it does nothing at start-up. It is safe to remove; the entry is kept in the Changes page and can be put back.", Kit.Bad);
        // Read-only Store entries are described as policy settings, drivers and other Windows
        // parts each have their own text, and the security note appears only for editable entries.
        if (it.ReadOnly) Note(it.Source == Src.Store ? "This is set by your organisation's policy, so it cannot be changed here." :
                              it.Driver ? "This is a driver or driver-related service. Switching it off can stop hardware from working or Windows from starting, so Kickoff shows it and does not change it." :
                                          "This is part of Windows. Switching it off can break Windows features, so Kickoff shows it and does not change it.", Kit.Watch);
        else if (it.Security) Note("This looks like security software. Disabling it is not recommended: it would leave this PC without that protection at start-up.", Kit.Watch);
        if (it.Self) Note("This is Kickoff's own tray helper. If it does not start, delayed items are not started, start-up is not measured and new entries are not noticed.", Kit.Accent);

        body.Children.Add(tbl);
        // Read-only entries get the explanation and table but no buttons.
        if (!it.ReadOnly) body.Children.Add(Buttons(it));

        return new Border
        {
            // Indent under the row so it reads as belonging to it.
            Padding = new Thickness(44, 10, 12, 16),
            Child = body,
        };
    }

    /// <summary>
    /// Services and other sources word the same state differently. A delayed non-service entry is
    /// one Kickoff starts itself DelaySeconds after sign-in.
    /// </summary>
    private static string StateText(StartupItem it) => it.State switch
    {
        ItemState.Disabled when it.Source == Src.Service => "Disabled: it does not start with Windows.",
        ItemState.Disabled => "Disabled" + (it.DisabledAt > 0 ? " since " + Fmt.When(it.DisabledAt) : "") +
                              (it.Approved != "" ? ", the same way Task Manager does it." : "."),
        ItemState.Delayed when it.Source == Src.Service => "Automatic (delayed start): Windows starts it shortly after the other services.",
        ItemState.Delayed => $"Delayed: the original entry is switched off and Kickoff starts it {it.DelaySeconds} seconds after you sign in.",
        _ => it.Broken ? "Enabled, but broken." : "Enabled: it starts with Windows.",
    };

    private static string ImpactText(StartupItem it)
    {
        if (!Licensing.Full) return "Part of the full version.";
        // Negative start times are clamped to 0 and shown in whole seconds; for example, StartMs
        // 12400 gives "about 12 s". The extra sentence appears when another entry that is not
        // disabled has the same target, compared case-insensitively.
        if (Catalog.Impact.TryGetValue(it.Id, out var r))
            return $"{r.Level}: {Fmt.Cpu(r.CpuMs)} of processor time, {Fmt.Size(r.ReadBytes)} read and {Fmt.Size(r.WriteBytes)} written, averaged over {r.Startups} start-up{(r.Startups == 1 ? "" : "s")}. It started about {Math.Max(0, r.StartMs) / 1000.0:0} s after sign-in."
                + (Catalog.Items.Any(o => o.Id != it.Id && o.Target != null && o.State != ItemState.Disabled && string.Equals(o.Target, it.Target, StringComparison.OrdinalIgnoreCase))
                    ? " Other entries start the same program; where their processes could not be told apart by command line, the figure covers them together."
                    : "");
        if (it.SharedHost)
            return "Not measurable by itself: this service runs inside a Windows process it shares with other services.";
        // Unmeasured entries that are enabled or delayed are explained as waiting for a start-up;
        // disabled ones as having nothing to measure.
        if (it.State != ItemState.Disabled)
            return "Not measured yet. Kickoff measures during the first minutes after you sign in; the figure appears once this item has been seen running at a start-up.";
        return "Not measured yet. It is switched off, so there is nothing to measure.";
    }

    private WrapPanel Buttons(StartupItem it)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        void Row(FrameworkElement e) { e.Margin = new Thickness(0, 0, 8, 6); e.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(e); }

        // Without the full licence, only a delayed non-service entry gets a button, to undo its
        // delay; every other entry gets just the licence link and notice.
        if (!Licensing.Full)
        {
            if (it.State == ItemState.Delayed && it.Source != Src.Service)
            {
                var show = new Button { Content = "Start normally again" };
                show.Click += (_, _) => Do(_note, () => Actions.Enable(App.Data, it));
                Row(show);
            }
            var see = Kit.Ghost("See licence options");
            see.Click += (_, _) => Kit.Navigate?.Invoke("Licence");
            Row(see);
            Row(Kit.T("The trial has ended. Changing start-up items needs a licence; changes already made can still be undone on the Changes page.", 12, Kit.Watch, false, false));
            return row;
        }

        // The two things people do, always first: turn it off or back on.
        if (it.State == ItemState.Enabled)
        {
            var off = new Button { Content = "Disable" };
            off.Click += (_, _) =>
            {
                // Security software and Kickoff's own helper each need a confirmation; declining
                // either one stops the disable.
                if (it.Security && !Kit.Confirm(this, $"{it.Name} looks like security software.\n\nDisabling it is not recommended: this PC would start without that protection. Disable it anyway?")) return;
                if (it.Self && !Kit.Confirm(this, "This is Kickoff's own tray helper.\n\nWithout it, delayed items are not started, start-up is not measured and new entries are not noticed. Disable it anyway?")) return;
                Do(_note, () => Actions.Disable(App.Data, it));
            };
            Row(off);
        }
        else
        {
            // Disabled and delayed entries both get this button; only its label differs.
            var on = new Button { Content = it.State == ItemState.Delayed ? "Start normally again" : "Enable" };
            on.Click += (_, _) => Do(_note, () => Actions.Enable(App.Data, it));
            Row(on);
            // A delayed entry can also be switched off outright.
            if (it.State == ItemState.Delayed && it.Source != Src.Service)
            {
                var both = Kit.Ghost("Disable");
                both.Click += (_, _) => Do(_note, () => Actions.Disable(App.Data, it));
                Row(both);
            }
        }

        // Delayed starts: Windows' own timing for services, a short delay for the entries that start at sign-in.
        if (it.CanDelay || (it.State == ItemState.Delayed && it.Source != Src.Service))
        {
            // Services use Windows' delayed start and pass 0 seconds; other sources get a seconds
            // box. The licence is checked again at click time.
            if (it.Source == Src.Service)
            {
                var delay = Kit.Ghost("Delay (Windows delayed start)");
                delay.Click += (_, _) => { if (NeedLicence()) Do(_note, () => Actions.Delay(App.Data, it, 0)); };
                Row(delay);
            }
            else
            {
                // Prefills the current delay for a delayed entry, otherwise the default delay from
                // the settings.
                var seconds = new TextBox { Width = 56, Text = (it.State == ItemState.Delayed ? it.DelaySeconds : App.Data.LoadSettings().DefaultDelay).ToString() };
                var set = Kit.Ghost(it.State == ItemState.Delayed ? "Change delay" : "Delay");
                set.Click += (_, _) =>
                {
                    if (!NeedLicence()) return;
                    // Accepts whole numbers from 5 to 3600; for example, "4", "1.5" or "" show the
                    // error message, and no action runs.
                    if (!int.TryParse(seconds.Text.Trim(), out var s) || s < 5 || s > 3600)
                    {
                        Kit.Say(_note, ActionResult.Fail("Enter the delay as a whole number of seconds from 5 to 3600.", false));
                        _note.Visibility = Visibility.Visible;
                        return;
                    }
                    Do(_note, () => Actions.Delay(App.Data, it, s));
                };
                Row(set);
                Row(seconds);
                Row(Kit.T("seconds after sign-in", 12.5, Kit.Dim, false, false));
            }
        }

        // Tidying up what is no longer there, and getting around.
        if (it.Broken && it.Source != Src.Service && it.Source != Src.Store)
        {
            // Removal is offered only for broken entries that are neither services nor Store
            // items, and only after confirmation.
            var remove = Kit.Ghost("Remove entry…");
            remove.Click += (_, _) =>
            {
                if (Kit.Confirm(this, $"Remove the start-up entry \"{it.Name}\"?\n\nIts file no longer exists:\n{it.Target}\n\nThe entry itself is kept in the Changes page and can be put back from there."))
                    Do(_note, () => Actions.Remove(App.Data, it));
            };
            Row(remove);
        }

        if (it.Target != null && it.Exists)
        {
            var reveal = Kit.Ghost("Open file location");
            reveal.Click += (_, _) =>
            {
                // Store targets are opened directly; for others, /select makes Explorer highlight
                // the file. Failures are logged rather than shown.
                try { System.Diagnostics.Process.Start("explorer.exe", it.Source == Src.Store ? $"\"{it.Target}\"" : $"/select,\"{it.Target}\"")?.Dispose(); }
                catch (Exception e) { Log.Write("Open location: " + e.Message); }
            };
            Row(reveal);
        }

        // Scheduled tasks "may" need an administrator; other sources flagged NeedsAdmin "will".
        if (it.NeedsAdmin) Row(Kit.T(it.Source == Src.Task ? "Windows may ask for an administrator." : "Windows will ask for an administrator.", 12, Kit.Faint, false, false));

        return row;
    }

    /// <summary>
    /// Returns true with the full licence; otherwise opens the licence page and returns false.
    /// </summary>
    private bool NeedLicence()
    {
        if (Licensing.Full) return true;
        Kit.Navigate?.Invoke("Licence");
        return false;
    }

    /// <summary>
    /// Makes the note visible before handing the action to the base Do, so its result can be seen.
    /// </summary>
    private void Do(TextBlock note, Func<ActionResult> action)
    {
        note.Visibility = Visibility.Visible;
        base.Do(note, action);
    }
}
