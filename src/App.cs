/*
 * Runs the app as one long-lived tray process. OnStartup takes one of four paths: it runs an
 * elevated helper step and exits, asks an already running copy to show itself, renders store
 * screenshots, or starts the watcher thread, tray icon and a two-second poll timer. Poll turns new
 * start-up entries and catalog state into toasts, a window status line and a tray tooltip.
 * Licensing caches the licence status, re-reading it at most once a minute. A background task
 * refreshes the licence and checks for updates after launch, and Quit stops the timer, watcher and
 * tray before the app shuts down.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Kickoff.Core;
using Kickoff.Ui;
using Mint.Client;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Kickoff;

public partial class App : Application
{
    // Whether a --shot run loads the demo data rather than scanning this machine.
    public static readonly bool StoreShots =
        System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttributes(false)
            .OfType<System.Reflection.AssemblyDescriptionAttribute>()
            .Any(a => a.Description.Contains("Dev", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Drives Poll every two seconds on the UI thread, so Poll may touch the window and tray
    /// directly.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    private Mutex? _single;
    private MainWindow? _window;
    private System.Windows.Forms.NotifyIcon? _tray;
    private Watcher? _watcher;
    private CancellationTokenSource? _watcherStop;
    private Thread? _watcherThread;
    private string? _themeOverride;
    private long _startedAt;
    /// <summary>
    /// Page opened when the balloon is clicked; it starts as Startup and becomes Licence once an
    /// update is found.
    /// </summary>
    private string _balloonPage = "Startup";

    public static Db Data { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Started elevated by Actions for machine-wide steps: do them and leave, before the mutex, tray or window.
        var helperAt = Array.IndexOf(e.Args, Actions.HelperArg);
        if (helperAt >= 0 && helperAt + 1 < e.Args.Length)
        {
            // The helper's result becomes the process exit code, so the elevated caller can read
            // it.
            Shutdown(Actions.Helper(e.Args[helperAt + 1]));
            return;
        }
        // The tray icon owns the app's life; closing the window must not end it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // A click handler that throws would otherwise take Kickoff with it.
        // Record the detail and keep running.
        DispatcherUnhandledException += (_, ex) =>
        {
            Log.Write($"UI: {ex.Exception}");
            ex.Handled = true;
        };

        // A run with a path override gets its own mutex and show event, so it neither blocks nor
        // hands off to the normal copy.
        var channel = Paths.Override is null ? "Dashboard" : "Dashboard.Dev";
        _single = new Mutex(true, $@"Local\Kickoff.{channel}", out bool first);
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Local\Kickoff.{channel}.Show");
        // A --shot run continues even when another copy holds the mutex, but it starts no show
        // listener of its own.
        var shotAt = Array.IndexOf(e.Args, "--shot");

        // A second launch asks the running copy to show its window, then leaves.
        if (!first && shotAt < 0)
        {
            show.Set();
            Shutdown();
            return;
        }
        if (first)
        {
            // The event is auto-reset, so each Set wakes one WaitOne and shows the window once.
            // The thread is a background thread, so it never keeps the process alive.
            new Thread(() =>
            {
                while (show.WaitOne())
                    Dispatcher.BeginInvoke(new Action(ShowWindow));
            }) { IsBackground = true }.Start();
        }

        Data = new Db();
        Licensing.Reload();
        var themeAt = Array.IndexOf(e.Args, "--theme");
        if (themeAt >= 0 && themeAt + 1 < e.Args.Length)
            _themeOverride = e.Args[themeAt + 1];
        ApplyTheme();
        // Re-apply the theme when the Windows preferences change.
        SystemEvents.UserPreferenceChanged += (_, _) =>
            Dispatcher.BeginInvoke(ApplyTheme);

        _window = new MainWindow();
        _startedAt = Fmt.Now;

        if (shotAt >= 0 && shotAt + 1 < e.Args.Length)
        {
            var openAt = Array.IndexOf(e.Args, "--open");
            Screenshots(e.Args[shotAt + 1], openAt >= 0 && openAt + 1 < e.Args.Length ? e.Args[openAt + 1] : null);
            // Returning here means no watcher, tray or timer is started for a screenshot run.
            return;
        }

        _watcher = new Watcher(Data)
        {
            AtSignIn = e.Args.Contains("--tray"),
            SimulateLogin = e.Args.Contains("--simulate-login") && Paths.Override is not null,
        };
        _watcherStop = new CancellationTokenSource();
        var token = _watcherStop.Token;
        // The token lets Quit stop the loop; the thread is a background thread, so it cannot hold
        // the process open if the join times out.
        _watcherThread = new Thread(() => _watcher.Run(token)) { IsBackground = true, Name = "Kickoff watcher" };
        _watcherThread.Start();
        SetupTray();
        SettingsPage.AutostartFirstRun();
        _timer.Tick += (_, _) => Poll();
        _timer.Start();

        // Show the window unless we were launched by the login task.
        if (!e.Args.Contains("--tray"))
            ShowWindow();

        // Not awaited; it catches its own exceptions, and because it starts on the UI thread, its
        // continuations run there and may touch the tray.
        _ = LicenceBackground();
    }

    private void ApplyTheme() => Kit.ApplyTheme(_themeOverride ?? Data.LoadSettings().Theme);

    // A quiet licence refresh and update check after launch, once the window is up.
    // Being offline is a normal day.
    private async Task LicenceBackground()
    {
        try
        {
            // Waits 90 seconds before the refresh and 20 more before the update check, so neither
            // competes with startup work.
            await Task.Delay(TimeSpan.FromSeconds(90));
            Licensing.Set((await Licensing.Client.RefreshAsync()).Status);

            await Task.Delay(TimeSpan.FromSeconds(20));
            var r = await Licensing.Client.CheckForUpdateAsync();
            if (r.Update is { } u)
            {
                // Held for the Licence page.
                Licensing.PendingUpdate = u;
                _balloonPage = "Licence";
                _tray?.ShowBalloonTip(10000, $"Kickoff {u.Version} is available",
                    "Open Kickoff and go to Licence to install it.", System.Windows.Forms.ToolTipIcon.Info);
            }
        }
        catch (MintUnreachableException) { }
        catch (Exception ex) { Log.Write($"Licence check: {ex.Message}"); }
    }

    public static void QuitForUpdate() => ((App)Current).Quit();

    private void ShowWindow()
    {
        _window!.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    private void SetupTray()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open Kickoff", null, (_, _) => ShowWindow());
        menu.Items.Add("Check for new start-up entries now", null, (_, _) => _watcher?.CheckNow());
        menu.Items.Add("Exit", null, (_, _) => Quit());

        _tray = new System.Windows.Forms.NotifyIcon
        {
            Text = "Kickoff",
            Visible = true,
            ContextMenuStrip = menu,
        };
        try { _tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!); }
        catch { _tray.Icon = System.Drawing.SystemIcons.Application; }
        _tray.MouseClick += (_, a) => { if (a.Button == System.Windows.Forms.MouseButtons.Left) ShowWindow(); };
        _tray.BalloonTipClicked += (_, _) => { ShowWindow(); _window!.Go(_balloonPage); };
    }

    private void Quit()
    {
        // The timer stops first so Poll cannot run against a tray that is being disposed.
        _timer.Stop();
        _watcherStop?.Cancel();
        // Waits at most three seconds for the watcher, then shuts down regardless.
        _watcherThread?.Join(3000);
        // The icon is hidden before disposal so it leaves the notification area at once.
        if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
        _window!.Quitting = true;
        _window.Close();
        // Needed because ShutdownMode is OnExplicitShutdown; closing the window alone would leave
        // the process running.
        Shutdown();
    }

    private void Poll()
    {
        try
        {
            var s = Data.LoadSettings();

            // New since we last looked. Only shown while the licence is in order.
            var added = Data.TakeUnshownAdded();
            if (s.Alerts && Licensing.Full)
            {
                // Skips entries older than 7200 seconds (two hours) and toasts at most the last
                // four, so a burst of ten new entries yields four toasts.
                foreach (var e in added.Where(a => Fmt.Now - a.Ts < 7200).TakeLast(4))
                {
                    var it = Catalog.Items.FirstOrDefault(i => i.Id == e.ItemId);
                    // Items no longer in the catalog or marked ReadOnly get no toast.
                    if (it is null || it.ReadOnly) continue;
                    Toast.Show(e, id => { ShowWindow(); _window!.Reveal(id); });
                    Log.Write($"Notification shown: {e.Name} was added to start-up.");
                }
            }

            var logon = Native.LogonTime();
            var now = Fmt.Now;
            // Times are in seconds, as the minutes-times-60 shows. Example: with MeasureMinutes 5,
            // logon at 1000 and the app started at 1100, now 1120 measures with 180 seconds left.
            // Starting 180 or more seconds after logon, or an already measured logon, turns it
            // off.
            var measuring = logon > 0 && now - logon < s.MeasureMinutes * 60 && _startedAt - logon < 180
                            && !Data.StartupMeasured(logon);

            var status = Licensing.Full
                ? Catalog.ScannedAt == 0
                    ? "Reading what starts with Windows…"
                    : !measuring
                        ? $"Watching start-up. Last checked {Fmt.Local(Catalog.ScannedAt):HH:mm}"
                        : "Measuring this start-up for another " + Fmt.Span(logon + s.MeasureMinutes * 60 - now)
                : "Stopped: the trial has ended. Delayed items are still started.";
            // The second argument is true while the trial is over, no scan has finished yet, or a
            // start-up is being measured.
            _window!.OnStatus(status, (!Licensing.Full || Catalog.ScannedAt == 0) || measuring);
            if (_tray is not null)
                _tray.Text = Catalog.ScannedAt == 0
                    ? "Kickoff"
                    : $"Kickoff  ·  {Catalog.Items.Count(i => i.State == ItemState.Enabled && !i.ReadOnly)} items start with Windows";
        }
        catch (Exception ex) { Log.Write($"Poll: {ex.Message}"); }
    }

    // For the store: loads the data, walks every page and saves each as a PNG, then exits.
    private async void Screenshots(string folder, string? open)
    {
        try
        {
            Directory.CreateDirectory(folder);
            _window!.Show();
            await Task.Run(() =>
            {
                // Runs off the UI thread so the window keeps rendering while data loads.
                if (StoreShots) Demo.Load(Data); else Catalog.Refresh(Data);
            });
            await Task.Delay(1500);
            _window.OnStatus($"Watching start-up. Last checked {Fmt.Local(Catalog.ScannedAt):HH:mm}", false);

            foreach (var key in _window.PageKeys.ToList())
            {
                if (!_window.CanGo(key)) continue;
                _window.Go(key);
                if (key == "Startup" && open is not null && Catalog.Find(open) is { } it)
                    _window.Reveal(it.Id);
                // The Impact page gets 3000 ms and the others 700 ms to finish drawing before
                // capture.
                await Task.Delay(key == "Impact" ? 3000 : 700);
                Capture(Path.Combine(folder, key + ".png"));
            }
        }
        catch (Exception ex) { Log.Write($"Screenshots: {ex}"); }
        // Reached whether or not capturing failed, so a screenshot run always ends.
        _window!.Quitting = true;
        Shutdown();
    }

    private void Capture(string file)
    {
        var root = (FrameworkElement)_window!.Content!;
        var dpi = VisualTreeHelper.GetDpi(root);
        // Sizes the bitmap in device pixels: an 800×600 root at a scale of 1.5 renders to
        // 1200×900.
        var bmp = new RenderTargetBitmap((int)(root.ActualWidth * dpi.DpiScaleX),
            (int)(root.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY,
            PixelFormats.Pbgra32);
        bmp.Render(root);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(file); enc.Save(fs);
    }
}

public static class Licensing
{
    public const string ServerUrl = "https://licensing.example";
    public const string Product = "kickoff";
    private const string LicencePublicKey = "UVB1j+gBV3N1b+HFydoLSoglJbXs/1JuZw2ghFX5E3g=";
    private const string ReleasePublicKey = "8mbRCyjm3vg641S9pdPJEd0MPu9y5sFVQ1qZavb9Nec=";
    public const int TrialDays = 14;

    public static string StoreUrl => $"{ServerUrl}/p/{Product}";
    public static string ManageUrl => $"{ServerUrl}/licence";
    public static readonly DateOnly ReleasedOn = new(2026, 10, 10);
    public static string Version
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!;
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    private static MintClient? _client;
    /// <summary>
    /// Created on first use and then reused, with the licence folder taken from Paths.
    /// </summary>
    public static MintClient Client => _client ??= new MintClient(new MintOptions
    {
        ServerUrl = ServerUrl,
        Product = Product,
        AppVersion = Version,
        ReleasedOn = ReleasedOn,
        LicencePublicKey = LicencePublicKey,
        ReleasePublicKey = ReleasePublicKey,
        TrialDays = TrialDays,
        DataDirectory = Paths.LicenceDir,
    });

    /// <summary>
    /// Reads as Trial until Reload succeeds; OnStartup calls Reload before the theme or window is
    /// set up.
    /// </summary>
    private static LicenceStatus _status = new(LicenceState.Trial, "");
    private static long _statusAt;

    // Re-read at most once a minute; Set() takes effect at once.
    public static LicenceStatus Status
    {
        get
        {
            // The timestamp starts at zero, so the first read after a minute of system uptime
            // reloads.
            if (Environment.TickCount64 - _statusAt >= 60_000) Reload();
            return _status;
        }
    }

    public static bool Full => Status.CanRun;

    public static void Reload()
    {
        // The timestamp advances even when GetStatus throws, so a failing read keeps the old
        // status and is retried a minute later.
        _statusAt = Environment.TickCount64;
        try { _status = Client.GetStatus(); } catch (Exception ex) { Log.Write($"Licence: {ex.Message}"); }
    }

    public static void Set(LicenceStatus status)
    { _status = status; _statusAt = Environment.TickCount64; Changed?.Invoke(); }
    public static event Action? Changed;

    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.Trial => s.TrialDaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {s.TrialDaysLeft} days left",
        LicenceState.TrialExpired => "Trial ended",
        LicenceState.Revoked => "Licence revoked",
        LicenceState.NeedsCheck => "Licence needs a check",
        LicenceState.VersionNotCovered => "Version not covered",
        _ => s.State.ToString(),
    };

    // An available update, if the server has told us about one.
    public static Mint.Client.UpdateInfo? PendingUpdate { get; set; }
}
