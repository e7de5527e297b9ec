/*
 * Shows the saved settings in the page controls and writes back each change as the user makes it.
 * Shown clears _loaded while it fills the controls, so events raised by setting their values do
 * not save anything. Each change goes through Change, which loads a fresh Settings, alters one
 * field and saves it. The tray helper's start-up is kept in the per-user Run key, not in Settings;
 * AutostartOn reads it there, SetAutostart writes it, and AutostartFirstRun turns it on once for
 * an installed copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Kickoff.Core;
using static Kickoff.Ui.Kit;

namespace Kickoff.Ui;

public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Indexes 0, 1 and 2 match the theme pill values given in the constructor.
    /// </summary>
    private static readonly string[] ThemeNames = ["system", "light", "dark"];
    /// <summary>
    /// Same order as the minute pills, so a saved MeasureMinutes maps to the index of its pill.
    /// </summary>
    private static readonly int[] MinuteChoices = [3, 5, 10];
    private readonly CheckBox _autostart = Check("Start Kickoff's tray helper when I sign in");
    private readonly CheckBox _alerts = Check("Tell me when a program adds itself to start-up");
    private readonly TextBox _delay = new() { Width = 56 };
    private readonly TextBlock _saved = T("", 12.5, Good, italic: true);
    private readonly StackPanel _themes;
    private readonly StackPanel _minutes;
    private readonly Table _about = new((" ", 1, false), ("", 3, false));
    private bool _loaded;

    public SettingsPage()
    {
        // Each pill value is an index into ThemeNames.
        _themes = Pills([("Match Windows", 0), ("Light", 1), ("Dark", 2)], 0, PickTheme);
        // Here the pill value is the number of minutes itself, stored as is.
        _minutes = Pills([("3 minutes", 3), ("5 minutes", 5), ("10 minutes", 10)], 5, m => Change(c => c.MeasureMinutes = m));
        // The autostart box bypasses Change and the _loaded guard and writes the registry
        // directly.
        _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);
        _alerts.Click += (_, _) => Change(c => c.Alerts = _alerts.IsChecked == true);
        // The delay is checked and saved when the box loses focus, not on each keystroke.
        _delay.LostFocus += (_, _) => SaveDelay();
        var scan = Ghost("Check for new entries now");
        scan.HorizontalAlignment = HorizontalAlignment.Left;
        scan.Click += (_, _) => Do(_saved, () => ActionResult.Done("Checked. Anything new is on the History page."));

        Content = Stack(14,
            Titled("Appearance", _themes),
            Titled("Tray helper", Stack(8, _autostart,
                T("The helper sits in the notification area. It starts your delayed items, measures each start-up and watches for new entries. Without it Kickoff still lists and changes start-up items, but does none of those three.", 12, Faint, wrap: true))),
            Titled("New start-up entries", Stack(10, _alerts,
                T("Kickoff checks when you sign in and once an hour, and keeps a history either way. The notification offers Allow and Disable.", 12, Faint, wrap: true), scan)),
            Titled("Delays and measuring", Stack(10,
                Strip(8, T("Offer a delay of"), _delay, T("seconds when an item is first delayed")),
                T("Measure each start-up for this long after sign-in:"), _minutes)),
            _saved,
            Titled("About this installation", _about));
    }

    /// <summary>
    /// Loading just before saving means only the one field changes, and everything else is saved as
    /// it was last stored.
    /// </summary>
    private void Change(Action<Settings> change)
    {
        if (!_loaded) return;
        var s = App.Data.LoadSettings();
        change(s);
        App.Data.SaveSettings(s);
    }

    private void PickTheme(int choice)
    {
        Change(c => c.Theme = ThemeNames[choice]);
        // Checking a theme pill while Shown is loading neither saves nor re-applies the theme.
        if (_loaded) Kit.ApplyTheme(ThemeNames[choice]);
    }

    private void SaveDelay()
    {
        if (!_loaded) return;
        // Trim accepts " 30 ", while "abc", "4" or "3601" are rejected; the bad text stays in the
        // box and the stored delay is unchanged.
        if (!int.TryParse(_delay.Text.Trim(), out var seconds) || seconds < 5 || seconds > 3600)
        { Say(_saved, ActionResult.Fail($"\"{_delay.Text}\" is not valid. Enter a whole number of seconds from 5 to 3600.")); return; }
        Change(c => c.DefaultDelay = seconds);
        // Clears any earlier error line once a valid value is saved.
        _saved.Text = "";
    }

    public override void Shown()
    {
        _loaded = false;
        // In the two lines below, a value not in the arrays, such as MeasureMinutes 7, gives
        // IndexOf -1, which Math.Max turns into the first pill; the stored value is not rewritten
        // because _loaded is still false.
        var s = App.Data.LoadSettings();
        ((RadioButton)_themes.Children[Math.Max(0, Array.IndexOf(ThemeNames, s.Theme))]).IsChecked = true;
        ((RadioButton)_minutes.Children[Math.Max(0, Array.IndexOf(MinuteChoices, s.MeasureMinutes))]).IsChecked = true;
        // Read from the registry, so it reflects the Run entry even if it was changed outside
        // Kickoff.
        _autostart.IsChecked = AutostartOn();
        _alerts.IsChecked = s.Alerts;
        _delay.Text = s.DefaultDelay.ToString();
        // From here on, control events save their changes.
        _loaded = true;

        // The "since" date comes from the last element of the returned list.
        var measured = App.Data.Startups(1000);
        _about.SetRows(
            [
                ["Version", Licensing.Version],
                ["Licence", Licensing.ShortLabel(Licensing.Status)],
                ["Running as", Native.IsAdmin ? "Administrator" : "A normal user. Machine-wide changes ask for an administrator when they are needed."],
                ["Start-up items found", $"{Catalog.Items.Count:N0}, last checked {(Catalog.ScannedAt == 0 ? "not yet" : Fmt.When(Catalog.ScannedAt))}"],
                ["Start-ups measured", measured.Count == 0 ? "None yet" : $"{measured.Count:N0} since {Fmt.When(measured[^1].LogonTs)}"],
                ["Changes made", $"{App.Data.Changes(false).Count:N0} in the undo log. Nothing is ever deleted from it."],
                ["Data file", Paths.DbFile], ["Data size", Fmt.Size(Db.FileSize())],
            ],
            (_, col) => col == 0 ? Dim : Fg,
            "Nothing to show yet.",
            true);
    }

    /// <summary>
    /// True only when the Run value exists and its approval value is missing, is not a byte array,
    /// is empty, or has the low bit of its first byte clear. For example, a first byte of 0x03
    /// reads as off and 0x02 reads as on.
    /// </summary>
    public static bool AutostartOn()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        if (key?.GetValue("Kickoff") == null) return false;
        using var approved = Registry.CurrentUser.OpenSubKey(
            Scanner.ApprovedRoot + @"\Run");
        return approved?.GetValue("Kickoff") is not byte[] d || d.Length == 0 || (d[0] & 1) == 0;
    }

    /// <summary>
    /// Turning it on writes a Run value of the quoted process path with --tray and deletes any
    /// approval value, so AutostartOn then reports on; turning it off deletes only the Run value.
    /// DeleteValue with false does not throw when the value is absent, and any other registry error
    /// is logged instead of thrown.
    /// </summary>
    public static void SetAutostart(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on)
            {
                // The quotes keep a path containing spaces together as one program name.
                key.SetValue("Kickoff", $"\"{Environment.ProcessPath}\" --tray");
                using var approved = Registry.CurrentUser.OpenSubKey(
                    Scanner.ApprovedRoot + @"\Run", true);
                approved?.DeleteValue("Kickoff", false);
            }
            else key.DeleteValue("Kickoff", false);
        }
        catch (Exception ex) { Log.Write("Autostart: " + ex.Message); }
    }

    /// A per-user installation turns the tray helper on by default the first time it runs; after that the
    /// choice on this page is what counts.
    public static void AutostartFirstRun()
    {
        try
        {
            // Runs only without a Paths.Override and when unins000.exe sits beside the executable.
            if (Paths.Override != null || !File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"))) return;
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Kickoff");
            // The marker is written before autostart is turned on, so later runs never turn it
            // back on after the user has switched it off.
            if (key.GetValue("AutostartSet") != null) return;
            key.SetValue("AutostartSet", 1);
            SetAutostart(true);
        }
        catch { }
    }
}
