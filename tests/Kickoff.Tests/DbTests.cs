/*
 * Tests the history that Db keeps. The first Reconcile only stores a baseline time and records no
 * events. Later calls log added, changed and removed events, but ids belonging to a source named
 * as unreadable are not marked removed. TakeUnshownAdded hands out each added event once, and
 * Decide stores a verdict on an event. ImpactAverages grades items by the newest five startups.
 * Catalog.Refresh keeps the delays of a source it could not read.
 */
using Kickoff.Core;
using Xunit;

namespace Kickoff.Tests;

public class DbTests
{
    [Fact]
    public void Reconcile_records_history_after_a_silent_baseline()
    {
        using var db = Fresh.Db();
        // The empty list means every source was read, and 100 becomes the baseline time.
        db.Reconcile([Fresh.Item("run|HKCU|64|Chat"), Fresh.Item("folder|user|Notes.lnk")], [], 100);
        Assert.Empty(db.Events());
        Assert.Equal(100, db.BaselineAt());

        db.Reconcile([Fresh.Item("run|HKCU|64|Chat", "chat.exe /min"), Fresh.Item("folder|user|Notes.lnk"), Fresh.Item("task|\\Updater")], [], 200);
        // Chat changed because its command now differs, and Updater was added.
        Assert.Equal(["added task|\\Updater", "changed run|HKCU|64|Chat"], db.Events().Select(e => $"{e.Kind} {e.ItemId}"));

        // The registry could not be read: its entry is not gone. The folder was read: its entry is.
        db.Reconcile([Fresh.Item("task|\\Updater")], ["run"], 300);
        // The removal logged at 300 is the newest event and comes first in the list.
        Assert.Equal("removed folder|user|Notes.lnk", db.Events().Select(e => $"{e.Kind} {e.ItemId}").First());
        Assert.DoesNotContain(db.Events(), e => e.Kind == "removed" && e.ItemId.StartsWith("run"));

        // Each added event is returned once. The second call finds nothing left to show.
        var added = Assert.Single(db.TakeUnshownAdded());
        Assert.Equal("task|\\Updater", added.ItemId);
        Assert.Empty(db.TakeUnshownAdded());
        db.Decide(added.Id, "allowed");
        Assert.Equal("allowed", db.Events().Single(e => e.Id == added.Id).Decision);
    }

    [Fact]
    public void Impact_level_follows_the_stated_boundaries_over_the_five_latest_startups()
    {
        using var db = Fresh.Db();
        const long MB = 1048576, KB = 1024;
        // Six startups are saved, so this oldest one falls outside the newest five. Its 50 000
        // would otherwise make "low" anything but Low.
        db.SaveStartup(1000, 5, 300, new() { ["low"] = (50_000, 0, 0, 1, 0) });   // too old to count
        for (var s = 1; s <= 4; s++)
            db.SaveStartup(1000 + s, 5, 300, new() { ["low"] = (299, 300 * KB - 1, 0, 1, 0) });
        // Items seen only in this startup are judged on its values alone, as the levels show. A
        // value of 1000 is Medium and 1001 is High. For I/O the second and third values add up, so
        // 2 MB + 1 MB is Medium and one byte more is High.
        db.SaveStartup(1005, 5, 300, new()
        {
            ["low"] = (299, 300 * KB - 1, 0, 1, 0),
            ["cpu 1 s"] = (1000, 0, 0, 1, 0), ["cpu over 1 s"] = (1001, 0, 0, 1, 0),
            ["io 3 MB"] = (0, 2 * MB, MB, 1, 0), ["io over 3 MB"] = (0, 2 * MB, MB + 1, 1, 0),
            ["cpu 300 ms"] = (300, 0, 0, 1, 0), ["io 300 KB"] = (0, 0, 300 * KB, 1, 0),
        });

        var avg = db.ImpactAverages();
        Assert.Equal(5, avg["low"].Startups);
        Assert.Equal("Low", avg["low"].Level);
        Assert.Equal("Medium", avg["cpu 1 s"].Level);
        Assert.Equal("High", avg["cpu over 1 s"].Level);
        Assert.Equal("Medium", avg["io 3 MB"].Level);
        Assert.Equal("High", avg["io over 3 MB"].Level);
        // Exactly 300 and exactly 300 KB already count as Medium.
        Assert.Equal("Medium", avg["cpu 300 ms"].Level);
        Assert.Equal("Medium", avg["io 300 KB"].Level);
    }

    [Fact]
    public void Catalog_refresh_keeps_what_an_unreadable_source_held()
    {
        // On Linux the registry cannot be read, while the Startup folders can (and are empty).
        using var db = Fresh.Db();
        db.Reconcile([Fresh.Item("run|HKCU|64|Chat"), Fresh.Item("folder|user|Notes.lnk")], [], 100);
        foreach (var id in new[] { "run|HKCU|64|Chat", "folder|user|Notes.lnk" })
            db.SetDelay(id, new DelayRow { ItemId = id, Name = id, Seconds = 60, Ord = db.NextDelayOrder() });

        Catalog.Refresh(db);

        // The registry source failed, so the Chat entry and its delay are kept. The folder was
        // read and found empty, so Notes loses its delay and gets a removed event. No added events
        // exist because the first Reconcile was the silent baseline.
        Assert.Contains("run", Catalog.Failed);
        Assert.Equal(["run|HKCU|64|Chat"], db.Delays().Select(d => d.ItemId));
        Assert.Equal(["removed folder|user|Notes.lnk"], db.Events().Select(e => $"{e.Kind} {e.ItemId}"));
    }
}
