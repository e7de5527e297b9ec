using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Kickoff.Core;

/// <summary>
/// What the buttons do: disable, enable, delay or remove an entry, and undo a change. Each builds the
/// steps for the entry's source, applies them with Ops and records them with the values they replaced,
/// so that every change can be put back.
/// </summary>
public static class Actions
{
    /// <summary>Starts Kickoff's own exe as the administrator helper, followed by the steps' file.</summary>
    public const string HelperArg = "--helper";

    public static ActionResult Disable(Db db, StartupItem item) =>
        // A delayed entry is off already: only its delay goes.
        item.State == ItemState.Delayed && item.Source != Src.Service
            ? Record(db, item, "Disabled", () => [DropDelay(item)], $"{item.Name} is switched off and no longer started after a delay.")
            : Record(db, item, "Disabled", () => Switch(item, false), $"{item.Name} no longer starts with Windows.");

    public static ActionResult Enable(Db db, StartupItem item) => Record(db, item, "Enabled", () =>
    {
        var ops = Switch(item, true);
        if (item.State == ItemState.Delayed && item.Source != Src.Service) ops.Add(DropDelay(item));
        return ops;
    }, $"{item.Name} starts with Windows again.");

    public static ActionResult Delay(Db db, StartupItem item, int seconds)
    {
        // Services get Windows' own delayed start; Kickoff does not start them itself.
        if (item.Source == Src.Service)
            return Record(db, item, "Delayed (Windows delayed start)",
                () => [new Op { Kind = "svc", Path = item.ServiceName, AfterStart = 2, AfterDelayed = true }],
                $"Windows now starts {item.Name} shortly after the other services.");

        return Record(db, item, $"Delayed by {seconds} s", () =>
        {
            var launch = item.Source switch
            {
                Src.Run => new Launch { Command = item.Command },
                // Through the shell, so that a shortcut keeps its own working folder.
                Src.Folder => new Launch { File = item.FilePath },
                Src.Task => new Launch { File = item.Target ?? "", Arguments = item.Arguments, WorkDir = item.WorkDir },
                _ => throw new InvalidOperationException("only Run entries, Startup-folder files, tasks and services can be delayed"),
            };
            var ops = item.State == ItemState.Enabled ? Switch(item, false) : [];
            // A change of seconds keeps the entry's place in the start order.
            var order = db.GetDelay(item.Id)?.Ord ?? db.NextDelayOrder();
            ops.Add(new Op
            {
                Kind = "delay", Path = item.Id,
                AfterDelay = new DelayRow { ItemId = item.Id, Name = item.Name, Seconds = seconds, Ord = order, Launch = launch },
            });
            return ops;
        }, $"Kickoff now starts {item.Name} {seconds} seconds after you sign in.");
    }

    /// <summary>For a broken entry: deletes the entry itself, which the Changes page can put back.</summary>
    public static ActionResult Remove(Db db, StartupItem item) => Record(db, item, "Removed", () =>
    {
        List<Op> ops = item.Source switch
        {
            Src.Run or Src.RunOnce =>
                [new Op { Kind = "reg", Hive = item.Hive, Key = item.Parked ? item.Key + @"\" + Scanner.ParkedKey : item.Key, Name = item.ValueName }],
            Src.Folder => [new Op { Kind = "file", Path = item.FilePath }],
            Src.Task => [new Op { Kind = "taskdel", Path = item.TaskPath }],
            _ => throw new InvalidOperationException("only registry entries, Startup-folder files and tasks can be removed"),
        };
        if (db.GetDelay(item.Id) != null) ops.Add(DropDelay(item));
        return ops;
    }, $"The entry {item.Name} is removed. The Changes page can put it back.");

    public static ActionResult Undo(Db db, ChangeRow change)
    {
        if (change.Undone != 0) return ActionResult.Fail("This change has been undone already.");
        try
        {
            if (Apply(db, change.Ops, reverse: true) is { } failed) return failed;
            db.MarkUndone(change.Id);
            return ActionResult.Done($"Undone: {change.Name} is back to how it was.");
        }
        catch (Exception ex)
        {
            Log.Write($"Undo of {change.Action}: {change.Name}: {ex}");
            return ActionResult.Fail($"{change.Name} could not be put back: {ex.Message}");
        }
    }

    /// <summary>Undoes every change still in force, newest first; stops at the first that fails.</summary>
    public static ActionResult RestoreAll(Db db)
    {
        var done = 0;
        foreach (var change in db.Changes(onlyLive: true))
        {
            var r = Undo(db, change);
            if (!r.Ok)
                return done == 0 ? r : ActionResult.Fail($"{done} change{(done == 1 ? " was" : "s were")} undone, then this one was not: {r.Message}", r.Cancelled);
            done++;
        }
        return ActionResult.Done(done == 0 ? "There was nothing to restore." : $"Everything is restored: {done} change{(done == 1 ? "" : "s")} undone.");
    }

    static Op DropDelay(StartupItem item) => new() { Kind = "delay", Path = item.Id };

    // Off or on, written where Scanner reads the state back.
    static List<Op> Switch(StartupItem item, bool on)
    {
        switch (item.Source)
        {
            case Src.Run or Src.Folder:
                // Task Manager's own mark: 03 and the FILETIME it was switched off, or 02 and zeros.
                var mark = new byte[12];
                mark[0] = on ? (byte)2 : (byte)3;
                if (!on) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(mark, 4);
                return [new Op
                {
                    Kind = "reg", Hive = item.Hive, Key = Scanner.ApprovedRoot + @"\" + item.Approved, Name = item.ValueName,
                    After = new RegVal { Kind = "Binary", Data = Convert.ToHexString(mark) },
                }];
            case Src.RunOnce:
                // RunOnce has no such mark: the value moves to a subkey that Windows does not run.
                var parked = item.Key + @"\" + Scanner.ParkedKey;
                var (from, to) = on ? (parked, item.Key) : (item.Key, parked);
                var value = Ops.ReadReg(item.Hive, from, item.ValueName)
                    ?? throw new InvalidOperationException("the registry value is no longer there");
                return [new Op { Kind = "reg", Hive = item.Hive, Key = to, Name = item.ValueName, After = value },
                        new Op { Kind = "reg", Hive = item.Hive, Key = from, Name = item.ValueName }];
            case Src.Task:
                return [new Op { Kind = "task", Path = item.TaskPath, AfterOn = on }];
            case Src.Service:
                return [new Op { Kind = "svc", Path = item.ServiceName, AfterStart = on ? 2 : 4 }];
            case Src.Store:
                return [new Op
                {
                    Kind = "reg", Hive = "HKCU", Key = item.Key, Name = "State",
                    After = new RegVal { Kind = "DWord", Data = on ? "2" : "1" },
                }];
            default:
                throw new InvalidOperationException($"an entry from \"{item.Source}\" cannot be switched {(on ? "on" : "off")}");
        }
    }

    static ActionResult Record(Db db, StartupItem item, string action, Func<List<Op>> steps, string message)
    {
        try
        {
            var ops = steps();
            if (Apply(db, ops, reverse: false) is { } failed) return failed;
            db.AddChange(item.Id, item.Name, action, ops);
            return ActionResult.Done(message);
        }
        catch (Exception ex)
        {
            Log.Write($"{action}: {item.Name}: {ex}");
            return ActionResult.Fail($"{item.Name} could not be changed: {ex.Message}");
        }
    }

    // Machine-wide steps go to the helper first, in one prompt: declined or refused, nothing else is
    // done either. The rest are applied here, in order (last first when reversing).
    static ActionResult? Apply(Db db, List<Op> ops, bool reverse)
    {
        var order = reverse ? Enumerable.Reverse(ops).ToList() : ops.ToList();
        var elevated = order.Where(MachineWide).ToList();
        if (elevated.Count > 0 && !Native.IsAdmin)
        {
            if (Elevate(ops, elevated, reverse) is { } failed) return failed;
            order.RemoveAll(elevated.Contains);
        }
        foreach (var op in order)
        {
            try { Ops.Apply(op, reverse, db); }
            // Windows refuses this user some tasks that an administrator may change (E_ACCESSDENIED,
            // however the late-bound COM call reports it).
            catch (Exception ex) when (op.Kind is "task" or "taskdel" && ex.HResult == unchecked((int)0x80070005) && !Native.IsAdmin)
            {
                if (Elevate(ops, [op], reverse) is { } failed) return failed;
            }
        }
        return null;
    }

    // What this user cannot change: values under HKLM, services, and files in the all-users Startup folder.
    static bool MachineWide(Op op) => op.Kind switch
    {
        "reg" => op.Hive == "HKLM",
        "svc" => true,
        "file" => Ops.Refusal(op) == null,   // the helper's own rule for that folder
        _ => false,
    };

    sealed class Batch
    {
        public bool Reverse { get; set; }
        public List<Op> Ops { get; set; } = [];
        public string? Reason { get; set; }
    }

    // Runs the steps in Kickoff's own exe, elevated, and takes back the values they replaced.
    static ActionResult? Elevate(List<Op> all, List<Op> steps, bool reverse)
    {
        var file = Path.Combine(Path.GetTempPath(), $"kickoff-{Guid.NewGuid():N}.json");
        try
        {
            File.WriteAllText(file, JsonSerializer.Serialize(new Batch { Reverse = reverse, Ops = steps }));
            using var helper = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"{HelperArg} \"{file}\"")
                { UseShellExecute = true, Verb = "runas" })!;
            helper.WaitForExit();
            var back = JsonSerializer.Deserialize<Batch>(File.ReadAllText(file))!;
            if (helper.ExitCode != 0) return ActionResult.Fail(back.Reason ?? "The administrator helper could not make the change.");
            for (var i = 0; i < steps.Count; i++) all[all.IndexOf(steps[i])] = back.Ops[i];
            return null;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return ActionResult.Fail("The administrator prompt was declined, so nothing was changed.", cancelled: true);
        }
        finally { File.Delete(file); }
    }

    /// <summary>
    /// The administrator helper, in the elevated copy: refuses the whole batch where Ops.Refusal has a
    /// reason for any step, else applies each. Writes the steps back with what they replaced and the
    /// reason where it did not work, and returns the exit code: 0 when it worked.
    /// </summary>
    public static int Helper(string file)
    {
        var batch = new Batch();
        try
        {
            batch = JsonSerializer.Deserialize<Batch>(File.ReadAllText(file))!;
            if (batch.Ops.Select(Ops.Refusal).FirstOrDefault(r => r != null) is { } refusal)
                batch.Reason = $"Not changed: {refusal}.";
            else
                foreach (var op in batch.Ops) Ops.Apply(op, batch.Reverse, null!);
        }
        catch (Exception ex)
        {
            Log.Write("Helper: " + ex);
            batch.Reason = ex.Message;
        }
        try { File.WriteAllText(file, JsonSerializer.Serialize(batch)); }
        catch (Exception ex) { Log.Write("Helper: " + ex.Message); return 2; }
        return batch.Reason == null ? 0 : 1;
    }
}
