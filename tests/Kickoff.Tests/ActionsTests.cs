/*
 * Tests two paths through Actions. In the first, Remove deletes a Startup-folder shortcut, drops
 * its delay row and logs a single "Removed" change. Undo then puts back the file's exact bytes and
 * its delay, and works only once. In the second, Helper refuses a whole batch of steps when any
 * one step is refused. Each test gets its own fresh data folder from Fresh.
 */
using System.Text.Json;
using Kickoff.Core;
using Xunit;

namespace Kickoff.Tests;

public class ActionsTests
{
    [Fact]
    public void Remove_of_a_broken_startup_file_and_its_undo()
    {
        using var db = Fresh.Db();
        var folder = Directory.CreateDirectory(Path.Combine(Paths.DataDir, "Startup")).FullName;
        var lnk = Path.Combine(folder, "Scanner.lnk");
        // The file only needs distinctive content, not a real shortcut. Each byte is i*7 cut to a
        // byte, so i=40 gives 280, stored as 24. This lets the restored file be compared byte for
        // byte.
        var bytes = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(lnk, bytes);
        // Target names a file that is never created, so the item is broken, and Remove still has
        // to succeed.
        var item = new StartupItem
        {
            Id = "folder|user|Scanner.lnk", Source = Src.Folder, Name = "Scanner", Hive = "HKCU",
            Approved = "StartupFolder", FilePath = lnk, Target = Path.Combine(folder, "gone.exe"),
        };
        // A delay is set first so the test can check that Remove drops it and Undo brings back its
        // 60 seconds.
        db.SetDelay(item.Id, new DelayRow { ItemId = item.Id, Name = item.Name, Seconds = 60, Ord = 1 });

        var removed = Actions.Remove(db, item);

        Assert.True(removed.Ok, removed.Message);
        Assert.False(File.Exists(lnk));
        Assert.Null(db.GetDelay(item.Id));
        var change = Assert.Single(db.Changes());
        Assert.Equal("Removed", change.Action);

        var undone = Actions.Undo(db, change);

        Assert.True(undone.Ok, undone.Message);
        Assert.Equal(bytes, File.ReadAllBytes(lnk));
        Assert.Equal(60, db.GetDelay(item.Id)?.Seconds);
        // Undone turns nonzero after an undo, and a second Undo of the same change must report
        // failure.
        Assert.NotEqual(0, db.Changes().Single().Undone);
        Assert.False(Actions.Undo(db, db.Changes().Single()).Ok);
    }

    [Fact]
    public void The_helper_refuses_a_batch_with_a_refused_step_and_applies_none_of_it()
    {
        var dir = Fresh.Folder();
        var victim = Path.Combine(dir, "not-in-all-users-startup.lnk");
        File.WriteAllText(victim, "x");
        // The steps file is both the helper's input and where it writes its outcome, which is read
        // back below.
        var steps = Path.Combine(dir, "steps.json");
        // The first step alone would be allowed; the second is outside the all-users Startup folder.
        File.WriteAllText(steps, JsonSerializer.Serialize(new
        {
            Reverse = false,
            Ops = new[]
            {
                new Op { Kind = "reg", Hive = "HKLM", Key = @"Software\Microsoft\Windows\CurrentVersion\Run", Name = "App" },
                new Op { Kind = "file", Path = victim },
            },
        }));

        // A nonzero return means the batch was refused.
        Assert.NotEqual(0, Actions.Helper(steps));

        // The file still exists because no step of a refused batch is applied, not even the
        // allowed one.
        Assert.True(File.Exists(victim));
        Assert.Contains("that file is not in the all-users Startup folder", File.ReadAllText(steps));
    }
}
