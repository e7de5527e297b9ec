namespace Kickoff.Ui;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Kickoff.Core;

/// <summary>
/// Design system: pages are plain code behind, so these constructors ARE the kit. Colours
/// are palette brushes and application resources that Apply retints for the dark or light theme.
/// </summary>
public static class Kit
{
    /// <summary>Set by the main window: opens the page with the given name.</summary>
    public static Action<string> Navigate;

    // The palette brushes are mutable values, bound everywhere instead of hard-coded hex,
    // so Apply() can retint them at run time.
    public static readonly SolidColorBrush Bg = new(), Side = new(), Panel = new(), Panel2 = new();
    public static readonly SolidColorBrush Line = new(), Fg = new(), Dim = new(), Faint = new();
    public static readonly SolidColorBrush Accent = new(), Good = new(), Watch = new(), Bad = new(), Blue = new(), Grey = new();

    /// <summary>
    /// This array must stay declared after the brush fields: static initialisers run in text order,
    /// so moving it above them would capture null brushes. The null! entries are the resource-only
    /// keys, which Apply skips when retinting.
    /// </summary>
    private static readonly (string key, SolidColorBrush brush, string dark, string light)[] Palette =
    {
        ("Bg", Bg, "#12110F", "#F6F4F1"), ("Side", Side, "#171614", "#FCFBFA"),
        ("Panel", Panel, "#1D1B19", "#FFFFFF"), ("Panel2", Panel2, "#292622", "#EFECE7"),
        ("Line", Line, "#36322D", "#DDD8D0"), ("Fg", Fg, "#F1EEEA", "#221E1A"),
        ("Dim", Dim, "#A69F96", "#6B645B"), ("Faint", Faint, "#7A736A", "#958D83"),
        ("Accent", Accent, "#FF8E53", "#D9541E"), ("Good", Good, "#3CCB7F", "#1A9A57"),
        ("Watch", Watch, "#F0B429", "#B37400"), ("Bad", Bad, "#EF5B5B", "#D23F3F"),
        ("Blue", Blue, "#5AA9FF", "#2271D1"), ("Grey", Grey, "#857E75", "#958D83"),
        // Resources with no dedicated brush, so the window retints from one switch.
        ("OnAccent", null!, "#2A1104", "#FFFFFF"), ("AccentHover", null!, "#FFA877", "#EE6A33"),
        ("Selected", null!, "#33231A", "#FFEDE4"), ("Hover", null!, "#211F1C", "#F0EDE8"),
        ("Input", null!, "#12110F", "#FFFFFF"), ("Thumb", null!, "#45403A", "#CBC4BA"),
    };

    public static bool IsDark { get; private set; } = true;

    static Kit()
    {
        // During this first call Application.Current can still be null, so only the brushes get
        // tinted. The resources are written once Apply runs again after the application exists.
        Apply(true);
    }

    /// <summary>Raised after every theme switch, so windows that hold their own colours can
    /// re-resolve them: dynamic resources track this automatically, raw colours do not.</summary>
    public static event Action? ThemeChanged;

    /// <summary>Switch theme: retint the palette brushes and re-point the resources.</summary>
    public static void Apply(bool dark)
    {
        IsDark = dark;
        foreach (var p in Palette)
        {
            var c = (Color)ColorConverter.ConvertFromString(dark ? p.dark : p.light)!;
            if (p.brush is not null)
                p.brush.Color = c; // the live brushes retint every element using them
            if (Application.Current is not null)
                Application.Current.Resources[p.key] = B(c); // so do the plain resources
        }

        // This fires only after both brushes and resources are updated, so handlers read the new
        // theme.
        ThemeChanged?.Invoke();
    }

    /// <summary>From the Settings theme choice: dark, light, or follow Windows.</summary>
    public static void ApplyTheme(string theme) => Apply(theme == "dark" || theme != "light" && !SystemIsLight());

    private static bool SystemIsLight()
    {
        try
        {
            // Any registry failure is caught below and also falls back to dark.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key or a non-integer value counts as dark.
            return key?.GetValue("AppsUseLightTheme") is int v && v != 0;
        }
        catch { return false; }
    }

    private static SolidColorBrush B(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    /// <summary>
    /// The result is a frozen snapshot of the brush's current colour, so it does not follow a later
    /// theme switch. Alpha 38 out of 255 is about 15% opacity.
    /// </summary>
    public static SolidColorBrush Alpha(SolidColorBrush b, byte a) { var c = b.Color; return B(Color.FromArgb(a, c.R, c.G, c.B)); }

    // ------------------------------------------------------------ primitives

    public static TextBlock T(string text, double size = 13, Brush? color = null, bool bold = false, bool wrap = false, bool italic = false) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = color ?? Fg,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
    };

    /// <summary>The grey all-caps section label used above groups.</summary>
    public static TextBlock Caption(string text) => new()
    {
        Text = text.ToUpperInvariant(),
        FontSize = 11,
        Foreground = Dim,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 10),
    };

    public static Border Card(UIElement child, double padding = 16) => new()
    {
        Background = Panel,
        BorderBrush = Line,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(padding),
        Child = child,
    };

    /// <summary>A card with a small title line above its body.</summary>
    public static Border Titled(string title, UIElement body)
    {
        var s = new StackPanel();
        s.Children.Add(Caption(title));
        s.Children.Add(body);
        return Card(s);
    }

    public static StackPanel Stack(double gap, params UIElement[] kids)
    {
        var s = new StackPanel();
        for (var i = 0; i < kids.Length; i++)
        {
            // The gap is added to each later child's existing top margin, so passing the same
            // element twice adds it twice. Non-FrameworkElement children get no gap.
            if (i > 0 && kids[i] is FrameworkElement fe)
                fe.Margin = new Thickness(fe.Margin.Left, fe.Margin.Top + gap, fe.Margin.Right, fe.Margin.Bottom);
            s.Children.Add(kids[i]);
        }

        return s;
    }

    /// <summary>A row of equal (or weighted) columns.</summary>
    public static Grid Row(double gap, double[]? weights, params UIElement[] kids)
    {
        var g = new Grid();
        for (var i = 0; i < kids.Length; i++)
        {
            // When weights are given, there must be at least one per child, or indexing throws.
            // Null gives every column weight 1.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weights?[i] ?? 1, GridUnitType.Star) });
            if (kids[i] is FrameworkElement fe)
                fe.Margin = new Thickness(i == 0 ? 0 : gap / 2, 0, i == kids.Length - 1 ? 0 : gap / 2, 0);
            Grid.SetColumn(kids[i], i);
            g.Children.Add(kids[i]);
        }

        return g;
    }

    public static Grid Row(params UIElement[] kids) => Row(14, null, kids);

    /// <summary>A horizontal strip of controls, each centred vertically with a gap after it.</summary>
    public static StackPanel Strip(double gap, params UIElement[] kids)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var k in kids)
        {
            if (k is FrameworkElement fe)
            {
                fe.VerticalAlignment = VerticalAlignment.Center;
                // This replaces any margin the caller set, and the last control also gets the
                // trailing gap.
                fe.Margin = new Thickness(0, 0, gap, 0);
            }

            s.Children.Add(k);
        }

        return s;
    }

    /// <summary>The panel shown in place of a full-version feature: icon, heading, short
    /// explanation, and a button to the Licence screen.</summary>
    public static Border Locked(string what)
    {
        var icon = new TextBlock
        {
            Text = "\uE72E", // Segoe MDL2 Assets lock
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 22,
            Foreground = Watch,
            Margin = new Thickness(0, 2, 16, 0),
        };
        var go = new Button { Content = "See licence options", HorizontalAlignment = HorizontalAlignment.Left,
                              Margin = new Thickness(0, 6, 0, 0) };
        // Navigate stays null until the main window assigns it; until then the button does
        // nothing.
        go.Click += (_, _) => Kit.Navigate?.Invoke("Licence");
        var body = Stack(6,
            T(what + " part of the full version", 15, bold: true),
            T("The free trial has ended, or this PC's licence needs attention. Every change already "
              + "made can still be undone on the Changes page, and the items you delayed are still started. "
              + "Nothing is deleted, so everything will be here as soon as a licence is active.",
              13, Dim, wrap: true),
            go);
        var d = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        d.Children.Add(icon);
        // DockPanel fills its last child by default, so the body takes all the width beside the
        // icon.
        d.Children.Add(body);
        return Card(d, 20);
    }

    /// <summary>One card per stat in a single row, for summary numbers.</summary>
    public static Grid Tiles(params Stat[] stats) => Row(stats.Select<Stat, UIElement>(s => Card(s)).ToArray());

    // ---------------------------------------------------------- small parts

    public static Ellipse Dot(Brush fill, double size = 10) => new()
        { Width = size, Height = size, Fill = fill, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// The text follows theme switches through the live brush, but the tinted background keeps the
    /// colour it had when the chip was built.
    /// </summary>
    public static Border Chip(string text, SolidColorBrush color) => new()
    {
        Background = Alpha(color, 38),
        CornerRadius = new CornerRadius(9),
        Padding = new Thickness(9, 2, 9, 3),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = color },
    };

    /// <summary>
    /// FindResource throws if the Ghost style is absent, and it needs Application.Current to exist.
    /// </summary>
    public static Button Ghost(string text) => new()
        { Content = text, Style = (Style)Application.Current.FindResource("Ghost") };

    public static CheckBox Check(string text) => new()
    {
        Content = text,
        Foreground = Fg,
        FontSize = 13,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>A row of single-select pills in their own radio group; checking one
    /// passes its value to pick.</summary>
    public static StackPanel Pills((string label, int value)[] options, int initial, Action<int> pick)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // A fresh group name per call stops two pill rows on the same window from unchecking each
        // other.
        var group = Guid.NewGuid().ToString();
        foreach (var (label, value) in options)
        {
            var b = new RadioButton
            {
                Content = label, Style = (Style)Application.Current.FindResource("Pill"),
                GroupName = group, IsChecked = value == initial, Tag = value,
            };
            // The handler is attached after IsChecked is set, so building the row does not call
            // pick for the initial value.
            b.Checked += (_, _) => pick(value);
            panel.Children.Add(b);
        }

        return panel;
    }

    // ---------------------------------------------------------- records

    /// <summary>Status colour: the one place that decides what a state looks like.</summary>
    public static SolidColorBrush StateColor(StartupItem it) => it.Broken ? Bad : it.State switch
    {
        ItemState.Enabled => Good,
        ItemState.Delayed => Blue,
        _ => Grey,
    };

    /// <summary>
    /// The level is matched case-sensitively; any other text is grey.
    /// </summary>
    public static SolidColorBrush ImpactColor(string level) => level switch
    {
        "High" => Bad,
        "Medium" => Watch,
        "Low" => Good,
        _ => Grey,
    };

    /// <summary>OK/Cancel prompt owned by the caller's window, defaulting to Cancel.</summary>
    public static bool Confirm(DependencyObject from, string question)
        => MessageBox.Show(Window.GetWindow(from), question, "Kickoff",
               MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) == MessageBoxResult.OK;

    public static void Say(TextBlock note, ActionResult result)
    {
        // A cancelled action shows dim rather than red, since it is not a failure.
        note.Foreground = result.Ok ? Good : result.Cancelled ? Dim : Bad;
        note.Text = result.Message;
        note.Visibility = Visibility.Visible;
    }

    /// <summary>Common save-file dialog for exports.</summary>
    public static string? AskCsvFile(string name)
    {
        var d = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"{name}-{DateTime.Now:yyyy-MM-dd}.csv",
            Filter = "CSV file (*.csv)|*.csv",
            DefaultExt = ".csv",
        };
        // ShowDialog returns a nullable bool; both false and null mean no file was chosen.
        return d.ShowDialog() == true ? d.FileName : null;
    }
}

/// <summary>Headline number with its caption: the summary tile.</summary>
public sealed class Stat : StackPanel
{
    private readonly TextBlock _value, _sub;

    public Stat(string label, double size = 24)
    {
        Children.Add(Kit.T(label, 12, Kit.Dim));
        // The dash shows until the first Set call.
        Children.Add(_value = Kit.T("–", size, bold: true));
        Children.Add(_sub = Kit.T("", 12, Kit.Dim, wrap: true));
        _sub.Visibility = Visibility.Collapsed;
    }

    public void Set(string value, string? sub = null, Brush? color = null)
    {
        _value.Text = value;
        _value.Foreground = color ?? Kit.Fg;
        _sub.Text = sub ?? "";
        // An empty or null sub collapses the line so the tile does not keep a blank gap.
        _sub.Visibility = string.IsNullOrEmpty(sub) ? Visibility.Collapsed : Visibility.Visible;
    }
}

/// <summary>
/// Grid-based table: one row per record, columns sized in star units; keeps every table
/// in the app the same shape.
/// </summary>
public sealed class Table : Grid
{
    private readonly (string header, double width, bool right)[] _cols;

    public Table(params (string header, double width, bool right)[] cols)
    {
        _cols = cols;
        foreach (var c in cols)
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.width, GridUnitType.Star) });
        // Building with no rows means a new table shows its headers and the empty message straight
        // away.
        SetRows(Array.Empty<string[]>());
    }

    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush?>? color = null, string empty = "Nothing to show yet.", bool wrap = false)
    {
        Children.Clear();
        RowDefinitions.Clear();
        // Row 0 is always reserved, even with no headers, so data rows always start at grid row 1.
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The header row and its rule appear only if at least one header is non-empty.
        if (_cols.Any(c => c.header != ""))
        {
            for (var i = 0; i < _cols.Length; i++)
                Add(Kit.T(_cols[i].header, 11.5, Kit.Dim, bold: true), 0, i, 0, 8);
            // The rule sits at the bottom of row 0 under the header text, spanning every column.
            var rule = new Border { Height = 1, Background = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetColumnSpan(rule, _cols.Length);
            Children.Add(rule);
        }

        if (rows.Count == 0)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var msg = Kit.T(empty, 12.5, Kit.Faint, wrap: true);
            msg.Margin = new Thickness(0, 10, 0, 4);
            Grid.SetRow(msg, 1);
            Grid.SetColumnSpan(msg, _cols.Length);
            Children.Add(msg);
            return;
        }

        // The first column is the record's name in full colour; the rest are dimmed
        // unless the colour callback picks a brush for that cell.
        for (var r = 0; r < rows.Count; r++)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Extra cells beyond the column count are dropped, and short rows leave the remaining
            // columns blank.
            for (var c = 0; c < _cols.Length && c < rows[r].Length; c++)
            {
                // The callback gets the zero-based data row and column, not the grid row;
                // returning null keeps the default.
                var fg = color?.Invoke(r, c) ?? (c == 0 ? Kit.Fg : Kit.Dim);
                Add(Kit.T(rows[r][c], 12.5, fg, wrap: wrap), r + 1, c, 7, 0);
            }
        }
    }

    private void Add(TextBlock t, int row, int col, double top, double bottom)
    {
        // Columns after the first are indented 8 so adjacent text does not touch.
        t.Margin = new Thickness(col == 0 ? 0 : 8, top, 0, bottom);
        t.HorizontalAlignment = _cols[col].right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        Grid.SetRow(t, row);
        Grid.SetColumn(t, col);
        Children.Add(t);
    }
}

/// <summary>
/// Shared base for the app pages: code-behind style, so each page is a plain UserControl.
/// Navigation is one frame; Shown re-reads live state whenever a page comes into view.
/// </summary>
public abstract class PageBase : UserControl
{
    public abstract string Title { get; }

    /// <summary>Called on every visit: refresh from the engine.</summary>
    public virtual void Shown() { }

    /// <summary>Run an action off the UI thread and show what it said.</summary>
    protected async void Do(TextBlock note, Func<ActionResult> action)
    {
        note.Foreground = Kit.Dim;
        note.Text = "Working…";
        note.Visibility = Visibility.Visible;
        // The action and the catalog refresh run on a pool thread, so the action must not touch UI
        // elements. The await resumes on the UI thread, which is why Say can set the note
        // directly.
        var result = await Task.Run(() =>
        {
            try
            {
                var r = action();
                // The catalog is refreshed only when the action returns normally; a throwing
                // action leaves it as it was.
                Catalog.Refresh(App.Data);
                return r;
            }
            catch (Exception e)
            {
                Log.Write("Action: " + e);
                // The raw text goes in the log; a normal user gets one plain line, not a stack.
                return ActionResult.Fail("Something went wrong: " + e.Message, false);
            }
        });

        Kit.Say(note, result);
    }
}
