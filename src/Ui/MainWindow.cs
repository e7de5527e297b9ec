using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Kickoff.Ui;

/// <summary>
/// The one window: a sidebar of pages on the left, the open page on the right.
/// Code-behind only, built from the kit like the pages themselves.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Keyed by the same names as PageKeys; Go and CanGo accept only these keys.
    /// </summary>
    private readonly Dictionary<string, PageBase> _pages = new();
    private readonly Dictionary<string, (Border box, TextBlock text)> _entries = new();
    private readonly ItemsPage _items = new();
    private readonly TextBlock _heading = Kit.T("", 26, bold: true);
    private readonly ContentControl _host = new();
    private readonly ScrollViewer _scroll;
    private readonly Ellipse _dot = Kit.Dot(Kit.Good, 8);
    private readonly TextBlock _status = Kit.T("", 12, Kit.Dim, wrap: true);
    private string? _open;

    /// <summary>Set by App when it really means to quit; until then closing only hides.</summary>
    public bool Quitting { get; set; }

    /// <summary>The page keys in sidebar order.</summary>
    public IReadOnlyList<string> PageKeys { get; }

    public MainWindow()
    {
        Title = "Kickoff";
        Width = 1200;
        Height = 800;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Kit.Bg;
        Foreground = Kit.Fg;
        FontFamily = new FontFamily("Segoe UI");

        // In sidebar order; a Dictionary's own order is not promised.
        (string key, PageBase page)[] pages =
        {
            ("Startup", _items), ("Impact", new ImpactPage()), ("Delays", new DelaysPage()),
            ("Changes", new ChangesPage()), ("History", new HistoryPage()),
            ("Settings", new SettingsPage()), ("Licence", new LicencePage()),
        };
        // Filled from the array so the sidebar order and the lookup cannot drift apart.
        foreach (var (key, page) in pages)
            _pages[key] = page;
        PageKeys = pages.Select(p => p.key).ToList();

        // Sidebar: name at the top, one entry per page, the status line at the foot.
        var name = Kit.T("Kickoff", 20, bold: true);
        name.Margin = new Thickness(12, 0, 0, 22);
        var list = new StackPanel();
        foreach (var key in PageKeys)
            list.Children.Add(Entry(key));

        _dot.VerticalAlignment = VerticalAlignment.Top;
        _dot.Margin = new Thickness(0, 5, 8, 0);   // level with the first line of text
        var status = new DockPanel { Margin = new Thickness(12, 12, 8, 0) };
        DockPanel.SetDock(_dot, Dock.Left);
        status.Children.Add(_dot);
        status.Children.Add(_status);

        var side = new DockPanel();
        DockPanel.SetDock(name, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        side.Children.Add(name);
        side.Children.Add(status);
        // A DockPanel stretches its last child over the space left, so the list must be added
        // after the name and the status to fill the middle.
        side.Children.Add(list);
        var sidebar = new Border
        {
            Width = 210, Background = Kit.Side, BorderBrush = Kit.Line,
            BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(12, 22, 12, 18),
            Child = side,
        };

        // The page scrolls as a whole, heading included, so long lists are never cut off.
        _heading.Margin = new Thickness(0, 0, 0, 20);
        _scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Background = Kit.Bg,
            Content = new StackPanel { Margin = new Thickness(36, 28, 36, 36), Children = { _heading, _host } },
        };

        var root = new DockPanel();
        DockPanel.SetDock(sidebar, Dock.Left);
        root.Children.Add(sidebar);
        // Added last so the page area takes all the width beside the 210-wide sidebar.
        root.Children.Add(_scroll);
        Content = root;

        // The pages' "See licence options" buttons come through here.
        Kit.Navigate = Go;
        // Runs after every Entry call, because Go marks only the entries already in _entries;
        // called earlier, no entry would start highlighted.
        Go("Startup");
        // Pages repaint only while visible, so coming into view (tray open, reopen after close) is a visit too.
        IsVisibleChanged += (_, _) => { if (IsVisible && _open is not null) _pages[_open].Shown(); };
    }

    public bool CanGo(string key) => _pages.ContainsKey(key);

    public void Go(string key)
    {
        // An unknown key changes nothing; callers can test with CanGo first.
        if (!_pages.TryGetValue(key, out var page)) return;
        _open = key;
        foreach (var (k, (box, text)) in _entries)
            Mark(box, text, k == key);
        _heading.Text = page.Title;
        _host.Content = page;
        // A page opened from a scrolled one would otherwise start at the old offset.
        _scroll.ScrollToTop();
        page.Shown();
    }

    /// <summary>Open the Startup page with this item expanded.</summary>
    public void Reveal(string itemId)
    {
        Go("Startup");
        _items.Reveal(itemId);
    }

    public void OnStatus(string text, bool busy)
    {
        _status.Text = text;
        _dot.Fill = busy ? Kit.Accent : Kit.Good;
    }

    // The tray owns the app's life: closing the window only hides it until App says quit.
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!Quitting)
        {
            // Cancelling keeps the window object alive, so Show brings back the same pages.
            e.Cancel = true;
            Hide();
        }
        // Called in both cases, so other Closing handlers still run and see Cancel.
        base.OnClosing(e);
    }

    private Border Entry(string key)
    {
        var text = Kit.T(key, 13.5);
        var box = new Border
        {
            Child = text, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 2),
            CornerRadius = new CornerRadius(6), Background = Brushes.Transparent, Cursor = Cursors.Hand,
        };
        box.MouseLeftButtonUp += (_, _) => Go(key);
        // Resource references, not brushes, so hover and selection follow a theme switch.
        box.MouseEnter += (_, _) => { if (_open != key) box.SetResourceReference(Border.BackgroundProperty, "Hover"); };
        box.MouseLeave += (_, _) => { if (_open != key) box.Background = Brushes.Transparent; };
        _entries[key] = (box, text);
        return box;
    }

    private static void Mark(Border box, TextBlock text, bool open)
    {
        if (open) box.SetResourceReference(Border.BackgroundProperty, "Selected");
        else box.Background = Brushes.Transparent;
        text.Foreground = open ? Kit.Accent : Kit.Fg;
        text.FontWeight = open ? FontWeights.SemiBold : FontWeights.Normal;
    }
}
