/*
 * Shows the current licence state and lets the user activate a key, re-check or deactivate the
 * licence, and check for and install updates. The constructor builds the layout, wires every
 * button to its action and subscribes Render to Licensing.Changed. Render redraws everything from
 * Licensing.Status, both on that event and whenever the page is shown. Each async action runs
 * through Busy, so only one runs at a time and any exception it throws ends up in the note line. A
 * found update is kept in Licensing.PendingUpdate, and Install only acts once CheckUpdate or an
 * earlier check has set it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Kickoff.Core;
using Mint.Client;

namespace Kickoff.Ui;

/// <summary>
/// Licence status, and the one screen where a new key is typed.
/// </summary>
public sealed class LicencePage : PageBase
{
    /// <summary>
    /// Only one of these panels is visible at a time: the key-entry panel when there is no licence,
    /// the owner panel when there is one. Render switches them.
    /// </summary>
    private readonly StackPanel _keyPanel, _ownerPanel;
    private readonly TextBlock _state = Kit.T("", size: 24, bold: true);
    private readonly TextBlock _message = Kit.T("", size: 13.5, wrap: true);
    private readonly TextBlock _detail = Kit.T("", size: 12.5, color: Kit.Dim, wrap: true);
    private readonly TextBlock _note = Kit.T("", size: 12.5, color: Kit.Dim, wrap: true);
    /// <summary>
    /// CharacterCasing.Upper turns typed letters into upper case as they are entered.
    /// </summary>
    private readonly TextBox _key = new() { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
    private readonly Button _activate = Btn("Activate"), _buy = Btn("Buy a licence");
    private readonly Button _check = Btn("Check licence now"), _deactivate = Btn("Deactivate this PC"), _manage = Btn("Manage licence online");
    private readonly TextBlock _updateText = Kit.T("", size: 13, wrap: true);
    private readonly Button _updateCheck = Btn("Check for updates"), _install = Btn("Download and install");
    /// <summary>
    /// One flag is shared by every action, so a click on any button is ignored while another action
    /// is still awaiting.
    /// </summary>
    private bool _busy;

    public override string Title => "Licence";

    public LicencePage()
    {
        _key.Margin = new Thickness(0, 0, 10, 0);

        // ---- Enter a key.
        _keyPanel = Kit.Stack(12,
            Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", color: Kit.Dim, wrap: true),
            Line(_key, _activate, _buy));

        _ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

        _activate.Click += async (_, _) => await Activate();
        // Enter runs the same Activate as the button, and Busy keeps an Enter and a click from
        // sending the key twice.
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        var table = new Table(
            ("", 2.2, false), ("Free", .8, false), ("Licensed", .8, false));
        // The colour callback depends only on the column: column 0 uses Kit.Fg, the Licensed
        // column uses Kit.Good and the Free column uses Kit.Dim.
        table.SetRows([
                ["Undo for every change already made, and Restore everything to how it was", "Yes", "Yes"],
                ["Items already delayed keep starting after their delay", "Yes", "Yes"],
                ["The list of what starts with Windows, with publisher, signature and broken entries", "Trial only", "Yes"],
                ["Disable, enable and remove broken entries", "Trial only", "Yes"],
                ["Delay items, and set the order they start in", "Trial only", "Yes"],
                ["Measured impact of each item: processor time and I/O, averaged over recent start-ups", "Trial only", "Yes"],
                ["A notification when a program adds itself to start-up, with Allow and Disable", "Trial only", "Yes"],
                ["Export of the list to CSV", "Trial only", "Yes"],
            ], (_, c) => c == 0 ? Kit.Fg : c == 2 ? Kit.Good : Kit.Dim);

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail)),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note)),
            Kit.Titled("What a licence includes", Kit.Stack(12, table,
                Kit.T("A licence is a one-time purchase for one PC and covers every version released in the following 12 months." +
                      " The version you have keeps working after that. Without a licence after the trial Kickoff stops, but nothing it recorded is deleted, and the undo log stays open.",
                    size: 12, color: Kit.Faint, wrap: true))),
            Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

        _updateText.Text = $"You have version {Licensing.Version}.";
        _install.Visibility = Visibility.Collapsed;

        // Whenever Licensing reports a change, Render runs again, so status changes made elsewhere
        // also show on this page.
        Licensing.Changed += Render;
        Render();
    }

    public override void Shown()
    {
        // Clearing the note first means the Render call hides it, so a message from an earlier
        // visit is not shown again.
        _note.Text = "";
        Render();
        ShowPendingUpdate();
    }

    // ---------------------------------------------------------------- status

    private void Render()
    {
        var status = Licensing.Status;
        _state.Text = Licensing.ShortLabel(status);
        // Licensed is drawn in Kit.Good. Any other state that can still run uses Kit.Accent, and a
        // state that cannot run uses Kit.Watch.
        _state.Foreground = status.State == LicenceState.Licensed ? Kit.Good : status.CanRun ? Kit.Accent : Kit.Watch;

        // Only Trial and TrialExpired get fixed text here. Every other state shows the message
        // carried in the status itself.
        _message.Text = status.State switch
        {
            LicenceState.Trial =>
                "Everything is unlocked during the trial. After it ends Kickoff needs a licence to keep working: without one " +
                "it stops listing, changing, measuring and watching start-up. Changes already made can still be undone, and " +
                "items you delayed are still started.",
            LicenceState.TrialExpired =>
                "The trial has ended, so Kickoff has stopped: it no longer lists, changes, measures or watches start-up. " +
                "Changes already made can still be undone on the Changes page, and items you delayed are still started. " +
                "Enter a licence key to carry on; nothing has been deleted.",
            _ => status.Message,
        };

        var lines = new List<string>();
        // For example, a licence with no OfflineUntil and no rejected file gives two sentences
        // joined by a space. With no licence and no rejected file, the list stays empty and the
        // detail line is hidden.
        if (status.Licence is { } lic)
        {
            lines.Add($"Covers versions released until {lic.UpdatesUntil:d MMM yyyy}.");
            lines.Add(lic.OfflineUntil is { } off
                ? $"Works without reaching the licence server until {off.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        if (status.LicenceFileRejected) lines.Add("A licence file on this PC was not genuine and was ignored.");
        _detail.Text = string.Join(" ", lines);
        _detail.Visibility = lines.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // The panels follow whether a Licence object is present, not the State value.
        var licensed = status.Licence is not null;
        _keyPanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void Open(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the shell, which opens it in the default handler.
            // The returned Process is only disposed, and a failure is logged without being shown
            // to the user.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Write("Open link: " + ex.Message);
        }
    }

    // ---------------------------------------------------------------- actions

    private async Task Busy(Func<Task> action)
    {
        // A second call while an action is running returns a finished task at once. It is dropped,
        // not queued.
        if (_busy) return;
        _busy = true;
        // The finally block resets the flag even when the action throws, so a failed action does
        // not leave every button dead.
        try { await action(); }
        catch (Exception ex)
        {
            Log.Write("Licence action: " + ex);
            Say("Something went wrong: " + ex.Message, problem: true);
        }
        finally { _busy = false; }
    }

    private Task Activate() => Busy(async () =>
    {
        var key = _key.Text.Trim();
        // An empty or blank key produces a message and never reaches the server.
        if (key == "") { Say("Enter your licence key first.", problem: true); return; }
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);
        // The key is cleared only on success, so a rejected key stays in the box where the user
        // can correct it.
        if (result.Success) _key.Clear();
        // The returned status is stored whether activation succeeded or not, so a failed attempt
        // can still update the shown state.
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, problem: !result.Success);
    });

    private Task Check() => Busy(async () =>
    {
        var result = await Licensing.Client.RefreshAsync(force: true);
        Licensing.Set(result.Status);
        // An outcome not listed in the switch leaves the note unchanged.
        switch (result.Outcome)
        {
            case CheckOutcome.Confirmed: Say("Confirmed with the licence server just now."); break;
            case CheckOutcome.Unreachable: Say("The licence server could not be reached, so nothing changed.", problem: true); break;
            case CheckOutcome.Rejected: Say(result.Status.Message, problem: true); break;
        }
    });

    private Task Deactivate() => Busy(async () =>
    {
        // The confirmation runs inside Busy, so other actions stay blocked while the dialog is
        // open. Cancel ends the action with nothing changed.
        if (MessageBox.Show(Window.GetWindow(this), "Deactivate this PC so the licence can be used on another one?",
                "Kickoff", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        var freed = await Licensing.Client.DeactivateAsync();
        // The local state is reloaded and published whatever the server answered. The freed flag
        // only chooses which message to show.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(freed ? "This PC is deactivated. The licence can now be used on another PC." : "The licence server could not be reached, so this PC is still activated.", problem: !freed);
    });

    // ---------------------------------------------------------------- updates

    private void ShowPendingUpdate()
    {
        if (Licensing.PendingUpdate is not { } update) return;
        // The byte count is shown in MB: 15728640 / 1024 / 1024 gives 15.0. TrimEnd removes the
        // trailing newline when the notes are empty.
        _updateText.Text = $"Version {update.Version} is available ({update.Size / 1024.0 / 1024.0:0.0} MB). You have {Licensing.Version}.\n{update.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    private Task CheckUpdate() => Busy(async () =>
    {
        // The old pending update is cleared before asking the server, so a failed or unreachable
        // check leaves nothing to install.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            var result = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = result.Update is { } update ? update : null;
            if (result.Update is not null) { ShowPendingUpdate(); return; }
            // Entitled with no update means the user is up to date. Otherwise a newer version
            // exists but falls outside the licence's update period.
            _updateText.Text = result.Entitled
                ? $"You have the latest version ({Licensing.Version})."
                : $"Version {result.LatestVersion} is out, but your licence's update period has ended. Renew at {result.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
        }
        catch (UpdateVerificationException ex) { _updateText.Text = ex.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
    });

    private Task Install() => Busy(async () =>
    {
        // Without a pending update there is nothing to download, and the click does nothing.
        if (Licensing.PendingUpdate is not { } update) return;
        // A verification failure, an unreachable server or an installer that cannot start each
        // leave an explanatory message in place of the progress text, and the app keeps running.
        try
        {
            // The Progress instance is created on the UI thread, so its callback updates the text
            // there. The value is a fraction: 0.42 shows as 42%.
            var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
            var path = await Licensing.Client.DownloadUpdateAsync(update, progress);
            _updateText.Text = "Verified. Installing…";
            Licensing.Client.LaunchInstaller(path, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART");
            // The app quits only after the installer has been launched. If the launch throws, this
            // line is never reached.
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException ex) { _updateText.Text = ex.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (System.ComponentModel.Win32Exception) { _updateText.Text = "The installer could not be started. Nothing was installed."; }
    });

    /// <summary>
    /// The right margin of 10 spaces buttons that sit side by side in a Line.
    /// </summary>
    private static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

    private static StackPanel Line(params UIElement[] kids)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in kids)
        {
            // Centring each child vertically lines up the text box with the buttons next to it.
            if (child is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(child);
        }
        return panel;
    }
}
