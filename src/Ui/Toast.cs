/*
 * Shows a small borderless, always-on-top notification for one new start-up event and stacks any
 * that are already open. Open holds every visible toast in the order it appeared, and Arrange
 * places them upward from the bottom-right corner of the work area; it runs on show, on every size
 * change and on every close. A DispatcherTimer closes each toast after ShowSecs. Allow records the
 * decision and closes, Show in Kickoff passes the item id to the caller's reveal callback, and
 * Disable runs off the UI thread and then restarts the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Kickoff.Core;
using static Kickoff.Ui.Kit;

namespace Kickoff.Ui;

/// The notification for a new start-up entry: what was added, where it was added from, the command, and
/// Allow and Disable. It notes a newcomer rather than blocking it. It bubbles up over other windows, without
/// stealing focus, and goes away on its own after 45 seconds.
public sealed class Toast : Window
{
    /// <summary>
    /// List order is stacking order: the first toast sits lowest and later ones above it.
    /// </summary>
    private static readonly List<Toast> Open = [];
    private const int ShowSecs = 45;
    private readonly EventRow _event;
    private readonly TextBlock _result = T("", 12.5, Dim, italic: true);
    private readonly StackPanel _buttons;
    private readonly DispatcherTimer _timer = new();

    public static void Show(EventRow e, Action<string> reveal)
    {
        var t = new Toast(e, reveal);
        // Arrange runs after Show because the window's actual size is zero until layout;
        // SizeChanged arranges again once the real height is known.
        Open.Add(t); t.Show(); Arrange();
    }

    private static void Arrange()
    {
        var work = SystemParameters.WorkArea;
        // Keeps 14 px from the edges and 10 px between toasts; with a bottom of 1040 and a 200 px
        // toast, Top is 826 and the next one ends at 816.
        var bottom = work.Bottom - 14;
        foreach (var t in Open)
        {
            t.Left = work.Right - t.ActualWidth - 14;
            t.Top = bottom - t.ActualHeight;
            bottom = t.Top - 10;
        }
    }

    private Toast(EventRow e, Action<string> reveal)
    {
        _event = e;
        Title = "Kickoff";
        Width = 400; SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; Topmost = true;
        // ShowActivated false lets the window appear without taking focus from the active window.
        ShowActivated = false; Focusable = false; FontFamily = new("Segoe UI");
        // Keeps the window off-screen until Arrange sets its real position.
        Left = -10000;

        // Null when the event's item is not in the catalog.
        var item = Catalog.Items.FirstOrDefault(i => i.Id == e.ItemId);

        var close = T("\uE8BB", 10, Dim); // ChromeClose
        close.FontFamily = new("Segoe MDL2 Assets");
        close.Cursor = Cursors.Hand;
        close.Padding = new(6);
        close.MouseLeftButtonUp += (_, _) => Close();

        var head = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        var caption = Caption("Added to start-up");
        caption.Foreground = Accent;
        caption.Margin = new(0, 4, 0, 0);
        head.Children.Add(caption);

        var command = T(e.Command, 11.5, Dim, italic: true);
        command.FontFamily = new("Consolas");
        command.MaxHeight = 48;

        var allow = new Button { Content = "Allow", Margin = new(0, 0, 8, 0), MinWidth = 86 };
        var disable = Ghost("Disable");
        var row = Ghost("Show in Kickoff");
        disable.Margin = new(0, 0, 8, 0);
        allow.Click += (_, _) => { App.Data.Decide(e.Id, "allowed"); Close(); };
        disable.Click += (_, _) => Disable(item);
        row.Click += (_, _) => { reveal(e.ItemId); Close(); };

        _buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 12, 0, 0) };
        // Allow and Disable need an item that is not read-only, and a null item fails this
        // pattern; Show in Kickoff is always added.
        if (item is { ReadOnly: false }) { _buttons.Children.Add(allow); _buttons.Children.Add(disable); }
        _buttons.Children.Add(row);

        _result.Visibility = Visibility.Collapsed;
        _result.Margin = new(0, 10, 0, 0);

        var frame = new Border
        {
            Background = Kit.Panel, BorderBrush = Accent, BorderThickness = new(1),
            CornerRadius = new(10), Padding = new(16, 10, 12, 14),
            Child = Stack(4, head,
                T(e.Name, 15, bold: true),
                T(Src.Group(e.Source) + (e.Publisher == "" ? "  ·  unknown publisher" : "  ·  " + e.Publisher) +
                  (item?.NeedsAdmin == true ? "  ·  all users" : ""), 12, Dim),
                command,
                _buttons,
                _result)
        };
        Content = frame;
        SizeChanged += (_, _) => Arrange();
        // Closing removes the toast from Open and restacks the rest.
        Closed += (_, _) => { _timer.Stop(); Open.Remove(this); Arrange(); };

        _timer.Interval = TimeSpan.FromSeconds(ShowSecs);
        _timer.Tick += (_, _) => Close();
        _timer.Start();
    }

    private async void Disable(StartupItem? item)
    {
        // With no catalog item there is nothing to disable, so the toast just closes.
        if (item == null) { Close(); return; }
        // Stopping the timer means the 45-second close cannot fire while the work is still
        // running.
        _timer.Stop();                       // stay up while it works
        // Disabling the buttons blocks a second click while the disable is under way.
        _buttons.IsEnabled = false;
        _result.Visibility = Visibility.Visible;
        _result.Text = item.NeedsAdmin ? "Waiting for the administrator prompt…" : "Disabling…";
        // Runs on the thread pool so the toast stays responsive while Actions.Disable works,
        // including while it waits on an administrator prompt. The decision is recorded only when
        // the disable succeeds, and the catalog is refreshed either way.
        var r = await Task.Run(() => { var x = Actions.Disable(App.Data, item); if (x.Ok) App.Data.Decide(_event.Id, "disabled"); Catalog.Refresh(App.Data); return x; });
        Say(_result, r);
        // A failure re-enables the buttons so the user can try again.
        if (!r.Ok) _buttons.IsEnabled = true;
        // Stays 4 seconds after success and 20 after a failure, which leaves time to read the
        // error.
        _timer.Interval = TimeSpan.FromSeconds(r.Ok ? 4 : 20);
        _timer.Start();
    }
}
