/*
 * Stores the app's data in one SQLite file and answers every query for it. The constructor opens a
 * single connection and creates any tables that are missing, and every query runs under one lock.
 * Reconcile compares a fresh scan with the stored items inside one transaction and records added,
 * changed and removed events; the first pass only records a silent baseline. Undo snapshots keep
 * their operations as JSON, and so do delay launch details and settings. Per-logon impact
 * measurements are averaged over the newest startups, and ImpactAvg.Level turns those averages
 * into a rating.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Kickoff.Core;

/// <summary>Impact numbers for one startup item, averaged over the last five startups.</summary>
public class ImpactAvg
{
    /// <summary>
    /// Each field holds the average of its impact column. For example, 500 ms of CPU with 200 KB of
    /// total I/O rates Medium, because it is neither above 1 s nor under 300 ms.
    /// </summary>
    public double CpuMs;
    public double ReadBytes;
    public double WriteBytes;
    public double StartMs;
    /// <summary>
    /// Count of impact rows for this item within the recent-startup window, so it is below five
    /// when the item was absent from some of those startups.
    /// </summary>
    public int Startups;

    // The boundaries the Impact page states: High past 1 s or 3 MB, Low under 300 ms and 300 KB.
    public string Level => CpuMs > 1000 || ReadBytes + WriteBytes > 3 * 1048576 ? "High"
        : CpuMs < 300 && ReadBytes + WriteBytes < 300 * 1024 ? "Low"
        : "Medium";

    /// <summary>
    /// Read and write bytes are summed into one I/O figure, the same sum that Level tests.
    /// </summary>
    public string Numbers => $"{Fmt.Cpu(CpuMs)} CPU  ·  {Fmt.Size(ReadBytes + WriteBytes)} I/O";
}

/// <summary>
/// One row of the startups table, plus a count of its impact rows.
/// </summary>
public class StartupRow
{
    public long Id;
    public long LogonTs;
    public int BeganAfter;   // boot settle delay, seconds
    public int Secs;         // whole-startup impact measurement, seconds
    /// <summary>
    /// Number of impact rows stored for this startup, counted by a subquery in Startups.
    /// </summary>
    public int Items;
}

/// <summary>One snapshotted change: the item it applied to and the operations to reverse it.</summary>
public class ChangeRow
{
    public long Id;
    public long Ts;
    public string ItemId = "";
    public string Name = "";
    public string Action = "";
    /// <summary>
    /// Deserialized from the JSON ops column, and an empty list when that JSON reads as null.
    /// </summary>
    public List<Op> Ops = [];
    public long Undone;      // 0, or the timestamp the undo happened
}

/// <summary>
/// All of the app's persistence: items, events, changes, delays, settings,
/// startup timings and the file-signing cache, in one small SQLite file.
/// </summary>
public sealed class Db : IDisposable
{
    /// <summary>
    /// The single connection that every method shares, so all access must go through _gate.
    /// </summary>
    private readonly SqliteConnection _c;
    /// <summary>
    /// Every query takes this lock. C# locks are reentrant, so Batch can call Exec and Scalar while
    /// it already holds it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Event reads columns by position, so this order must match the ordinals 0 to 8 there.
    /// </summary>
    private const string EventCols = "id, ts, item_id, kind, name, source, command, publisher, decision";
    /// <summary>
    /// Number of newest startups that ImpactAverages averages over.
    /// </summary>
    public const int RecentStartups = 5;

    public Db()
    {
        // SQLite creates the database file but not its folder, so the data directory must exist
        // before Open.
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();
        // WAL mode lets readers keep going while a write is in progress, and busy_timeout makes a
        // locked database wait up to 5000 ms instead of failing at once.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        // IF NOT EXISTS makes this safe to run on every start against an existing file.
        Exec("""
            CREATE TABLE IF NOT EXISTS items (id TEXT PRIMARY KEY, source TEXT NOT NULL, name TEXT NOT NULL, command TEXT NOT NULL, publisher TEXT NOT NULL DEFAULT '',
                first_seen INTEGER NOT NULL, last_seen INTEGER NOT NULL, gone INTEGER NOT NULL DEFAULT 0, baseline INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS events (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, item_id TEXT NOT NULL, kind TEXT NOT NULL, name TEXT NOT NULL,
                source TEXT NOT NULL, command TEXT NOT NULL, publisher TEXT NOT NULL DEFAULT '', decision TEXT NOT NULL DEFAULT '', shown INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS changes (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, item_id TEXT NOT NULL, name TEXT NOT NULL, action TEXT NOT NULL,
                ops TEXT NOT NULL, undone INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS delays (item_id TEXT PRIMARY KEY, name TEXT NOT NULL, seconds INTEGER NOT NULL, ord INTEGER NOT NULL, launch TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS startups (id INTEGER PRIMARY KEY AUTOINCREMENT, logon_ts INTEGER NOT NULL UNIQUE, began_after INTEGER NOT NULL, secs INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS impact (startup_id INTEGER NOT NULL, item_id TEXT NOT NULL, cpu_ms INTEGER NOT NULL, read_bytes INTEGER NOT NULL, write_bytes INTEGER NOT NULL,
                procs INTEGER NOT NULL, start_ms INTEGER NOT NULL, PRIMARY KEY (startup_id, item_id)) WITHOUT ROWID;
            CREATE TABLE IF NOT EXISTS files (path TEXT PRIMARY KEY, stamp TEXT NOT NULL, sign INTEGER NOT NULL, signer TEXT NOT NULL, company TEXT NOT NULL, description TEXT NOT NULL) WITHOUT ROWID;
            CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            """);
    }

    public void Dispose() => _c.Dispose();

    /// <summary>
    /// Null argument values become DBNull, so SQLite receives NULL. The caller must hold _gate and
    /// dispose the command.
    /// </summary>
    private SqliteCommand Cmd(string sql, params (string, object?)[] args)
    {
        var cmd = _c.CreateCommand(); cmd.CommandText = sql;
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return cmd;
    }
    private void Exec(string sql, params (string, object?)[] args) { lock (_gate) { using var c = Cmd(sql, args); c.ExecuteNonQuery(); } }
    /// <summary>
    /// Returns 0 when the result is not a long, such as NULL or no row. For example, BaselineAt
    /// gives 0 before any baseline exists.
    /// </summary>
    private long Scalar(string sql, params (string, object?)[] args) { lock (_gate) { using var c = Cmd(sql, args); return c.ExecuteScalar() is long l ? l : 0; } }
    /// <summary>
    /// Runs the work as one transaction under the lock. Any exception rolls back every statement
    /// the work issued and is then rethrown.
    /// </summary>
    private void Batch(Action work) { lock (_gate) { Exec("BEGIN"); try { work(); Exec("COMMIT"); } catch { Exec("ROLLBACK"); throw; } } }

    // --- key/value state ----------------------------------------------------

    public void SetState<T>(string key, T value) => Exec(
        "INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
        ("@k", key), ("@v", JsonSerializer.Serialize(value)));

    /// <summary>
    /// A missing key and JSON that fails to parse both give null, which lets callers fall back to a
    /// default.
    /// </summary>
    public T? GetState<T>(string key) where T : class
    {
        string? s;
        lock (_gate) { using var c = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key)); s = c.ExecuteScalar() as string; }
        if (s is null) return default;
        try { return JsonSerializer.Deserialize<T>(s); } catch { return default; }
    }

    /// <summary>
    /// A missing or unreadable settings entry yields a fresh Settings object.
    /// </summary>
    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();
    public void SaveSettings(Settings s) => SetState("settings", s);

    /// <summary>Unix time the first observation was recorded; 0 until there is one.</summary>
    public long BaselineAt() => Scalar("SELECT CAST(value AS INTEGER) FROM state WHERE key = 'baseline'");

    // --- service memory ------------------------------------------------------

    /// <summary>Every stored service id that is not marked as gone.</summary>
    public HashSet<string> KnownServiceIds()
    {
        // Ids are compared case-insensitively, so two stored ids that differ only in case count as
        // one.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        lock (_gate)
        {
            using var c = Cmd("SELECT id FROM items WHERE source = 'service' AND gone = 0");
            using var r = c.ExecuteReader();
            while (r.Read()) ids.Add(r.GetString(0));
        }
        return ids;
    }

    // --- reconcile a fresh scan with stored memory ---------------------------

    /// <summary>Update items, record added/removed/changed events. First pass (no baseline) records silently.</summary>
    public void Reconcile(List<StartupItem> items, HashSet<string> failedSources, long now)
    {
        // The whole reconcile is one transaction, so a failure leaves items, events and the
        // baseline untouched.
        Batch(() =>
        {
            // With no baseline key yet, this is the first pass: items are inserted with baseline =
            // 1 and no events are written.
            bool initial = Scalar("SELECT count(*) FROM state WHERE key = 'baseline'") == 0;
            // Gone items are loaded too, so an item that reappears can be told apart from a
            // brand-new one.
            var known = new Dictionary<string, (string command, long first, bool gone)>();
            using (var c = Cmd("SELECT id, command, first_seen, gone FROM items"))
            using (var r = c.ExecuteReader())
                while (r.Read()) known[r.GetString(0)] = (r.GetString(1), r.GetInt64(2), r.GetInt64(3) != 0);

            var seen = new HashSet<string>();
            foreach (var it in items)
            {
                seen.Add(it.Id);
                // An id never stored before gets FirstSeen = now and an "added" event, unless this
                // is the first pass.
                if (!known.TryGetValue(it.Id, out var k))
                {
                    it.FirstSeen = now;
                    Exec("INSERT INTO items (id, source, name, command, publisher, first_seen, last_seen, baseline) VALUES (@id, @s, @n, @c, @p, @t, @t, @b)",
                        ("@id", it.Id), ("@s", it.Source), ("@n", it.Name), ("@c", it.Command), ("@p", it.Publisher), ("@t", now), ("@b", initial ? 1 : 0));
                    if (!initial) AddEvent(now, it, "added");
                }
                else
                {
                    // A known item keeps its original first_seen. A change only to name or
                    // publisher writes no event.
                    it.FirstSeen = k.first;
                    // An item marked gone that shows up again is reported as "added" rather than
                    // "changed".
                    if (k.gone) { AddEvent(now, it, "added"); }
                    else if (k.command != it.Command) AddEvent(now, it, "changed");
                    // Setting gone = 0 here keeps the item out of the removal query below.
                    Exec("UPDATE items SET name = @n, command = @c, publisher = @p, last_seen = @t, gone = 0 WHERE id = @id",
                        ("@id", it.Id), ("@n", it.Name), ("@c", it.Command), ("@p", it.Publisher), ("@t", now));
                }
            }

            // Anything that was present before but absent now — and whose source we
            // could actually read this time — has been removed.
            var removed = new List<StartupItem>();
            // Removal is decided only for items whose source read successfully. If a source is in
            // failedSources, its missing items stay live and get no "removed" event.
            using (var c = Cmd("SELECT id, source, name, command, publisher FROM items WHERE gone = 0"))
            using (var r = c.ExecuteReader())
                while (r.Read())
                {
                    var id = r.GetString(0);
                    if (!seen.Contains(id) && !failedSources.Contains(r.GetString(1)))
                        removed.Add(new StartupItem { Id = id, Source = r.GetString(1), Name = r.GetString(2), Command = r.GetString(3), Publisher = r.GetString(4) });
                }
            // Removed items are collected first and updated only after the reader above is closed.
            foreach (var it in removed)
            {
                Exec("UPDATE items SET gone = 1 WHERE id = @id", ("@id", it.Id));
                AddEvent(now, it, "removed");
            }

            // The baseline is written last and in the same transaction, so a failed first pass
            // rolls back and the next pass is still treated as initial.
            if (initial) Exec("INSERT INTO state (key, value) VALUES ('baseline', @t)", ("@t", now.ToString()));
        });
    }

    /// <summary>
    /// decision and shown are left at their column defaults of an empty string and 0.
    /// </summary>
    private void AddEvent(long now, StartupItem it, string kind) => Exec(
        "INSERT INTO events (ts, item_id, kind, name, source, command, publisher) VALUES (@t, @id, @k, @n, @s, @c, @p)",
        ("@t", now), ("@id", it.Id), ("@k", kind), ("@n", it.Name), ("@s", it.Source), ("@c", it.Command), ("@p", it.Publisher));

    /// <summary>
    /// Reads by ordinal, which depends on the column order in EventCols.
    /// </summary>
    private static EventRow Event(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), Ts = r.GetInt64(1), ItemId = r.GetString(2), Kind = r.GetString(3),
        Name = r.GetString(4), Source = r.GetString(5), Command = r.GetString(6), Publisher = r.GetString(7), Decision = r.GetString(8),
    };

    /// <summary>
    /// Returns the newest events first, up to limit rows, ordered by id.
    /// </summary>
    public List<EventRow> Events(int limit = 500)
    {
        var list = new List<EventRow>();
        lock (_gate)
        {
            using var c = Cmd($"SELECT {EventCols} FROM events ORDER BY id DESC LIMIT @n", ("@n", limit));
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add(Event(r));
        }
        return list;
    }

    /// <summary>
    /// Returns unshown "added" events oldest first. It then marks every unshown event as shown,
    /// including "changed" and "removed" ones, while still holding the same lock.
    /// </summary>
    public List<EventRow> TakeUnshownAdded()
    {
        var list = new List<EventRow>();
        lock (_gate)
        {
            using (var c = Cmd($"SELECT {EventCols} FROM events WHERE shown = 0 AND kind = 'added' ORDER BY id"))
            using (var r = c.ExecuteReader())
                while (r.Read()) list.Add(Event(r));
            using var c2 = Cmd("UPDATE events SET shown = 1 WHERE shown = 0");
            c2.ExecuteNonQuery();
        }
        return list;
    }

    /// <summary>
    /// Overwrites any earlier decision. An unknown id updates no rows.
    /// </summary>
    public void Decide(long eventId, string decision) => Exec("UPDATE events SET decision = @d WHERE id = @id", ("@d", decision), ("@id", eventId));

    // --- file signing cache --------------------------------------------------

    public FileFacts? GetFile(string path, string stamp)
    {
        lock (_gate)
        {
            // This is a hit only when both path and stamp match. A file whose stamp has changed
            // misses and returns null.
            using var c = Cmd("SELECT sign, signer, company, description FROM files WHERE path = @p AND stamp = @s", ("@p", path), ("@s", stamp));
            using var r = c.ExecuteReader();
            if (!r.Read()) return null;
            // The sign state is stored as its integer value and cast back to SignState here.
            return new FileFacts { Sign = (SignState)r.GetInt32(0), Signer = r.GetString(1), Company = r.GetString(2), Description = r.GetString(3) };
        }
    }

    /// <summary>
    /// The row is keyed by path, so storing a new stamp replaces the old cached entry for that
    /// file.
    /// </summary>
    public void PutFile(string path, string stamp, FileFacts f) => Exec(
        "INSERT OR REPLACE INTO files (path, stamp, sign, signer, company, description) VALUES (@p, @s, @g, @n, @c, @d)",
        ("@p", path), ("@s", stamp), ("@g", (int)f.Sign), ("@n", f.Signer), ("@c", f.Company), ("@d", f.Description));

    // --- changes (snapshots, for undo) ---------------------------------------

    public long AddChange(string itemId, string name, string action, List<Op> ops)
    {
        lock (_gate)
        {
            // The insert and last_insert_rowid run in one command under the lock, so the id
            // returned is this insert's.
            using var c = Cmd(
                "INSERT INTO changes (ts, item_id, name, action, ops) VALUES (@t, @id, @n, @a, @o); SELECT last_insert_rowid();",
                ("@t", Fmt.Now), ("@id", itemId), ("@n", name), ("@a", action), ("@o", JsonSerializer.Serialize(ops)));
            // Falls back to 0 if the scalar is not a long.
            return c.ExecuteScalar() is long l ? l : 0;
        }
    }

    /// <summary>
    /// With onlyLive, changes already undone are skipped. Rows come newest first.
    /// </summary>
    public List<ChangeRow> Changes(bool onlyLive = false)
    {
        var list = new List<ChangeRow>();
        lock (_gate)
        {
            using var c = Cmd("SELECT id, ts, item_id, name, action, ops, undone FROM changes " + (onlyLive ? "WHERE undone = 0" : "") + " ORDER BY id DESC");
            using var r = c.ExecuteReader();
            while (r.Read())
                list.Add(new ChangeRow { Id = r.GetInt64(0), Ts = r.GetInt64(1), ItemId = r.GetString(2), Name = r.GetString(3), Action = r.GetString(4),
                    Ops = JsonSerializer.Deserialize<List<Op>>(r.GetString(5)) ?? [], Undone = r.GetInt64(6) });
        }
        return list;
    }

    /// <summary>
    /// Stores the undo time, so undone becomes nonzero and the change drops out of
    /// Changes(onlyLive: true).
    /// </summary>
    public void MarkUndone(long id) => Exec("UPDATE changes SET undone = @t WHERE id = @id", ("@t", Fmt.Now), ("@id", id));

    // --- launch delays ---------------------------------------------------------

    public List<DelayRow> Delays()
    {
        var list = new List<DelayRow>();
        lock (_gate)
        {
            // Sorted by ord, with seconds breaking ties.
            using var c = Cmd("SELECT item_id, name, seconds, ord, launch FROM delays ORDER BY ord, seconds");
            using var r = c.ExecuteReader();
            // A launch column whose JSON reads as null becomes an empty Launch.
            while (r.Read())
                list.Add(new DelayRow { ItemId = r.GetString(0), Name = r.GetString(1), Seconds = r.GetInt32(2), Ord = r.GetInt32(3), Launch = JsonSerializer.Deserialize<Launch>(r.GetString(4)) ?? new Launch() });
        }
        return list;
    }

    /// <summary>
    /// Loads every delay and then filters with an exact, case-sensitive id match.
    /// </summary>
    public DelayRow? GetDelay(string itemId) => Delays().FirstOrDefault(d => d.ItemId == itemId);
    /// <summary>
    /// An empty table gives 1; if the largest ord is 3, it gives 4.
    /// </summary>
    public int NextDelayOrder() => (int)Scalar("SELECT coalesce(max(ord), 0) + 1 FROM delays");

    /// <summary>
    /// A null row deletes the item's delay. Otherwise the row is inserted or replaced by item_id.
    /// </summary>
    public void SetDelay(string itemId, DelayRow? row)
    {
        if (row is null) { Exec("DELETE FROM delays WHERE item_id = @id", ("@id", itemId)); return; }
        Exec("INSERT OR REPLACE INTO delays (item_id, name, seconds, ord, launch) VALUES (@id, @n, @s, @o, @l)",
            ("@id", itemId), ("@n", row.Name), ("@s", row.Seconds), ("@o", row.Ord), ("@l", JsonSerializer.Serialize(row.Launch)));
    }

    // --- startup timings + impact averages ---------------------------------

    public bool StartupMeasured(long logonTs) => Scalar("SELECT count(*) FROM startups WHERE logon_ts = @t", ("@t", logonTs)) > 0;

    /// <summary>
    /// Each item maps to its CPU ms, read bytes, write bytes, process count and start ms.
    /// </summary>
    public void SaveStartup(long logonTs, int beganAfter, int secs, Dictionary<string, (long Cpu, long Rd, long Wr, int Procs, long Start)> items)
    {
        Batch(() =>
        {
            // INSERT OR IGNORE keeps the timings first saved for a logon_ts, and the following
            // SELECT supplies that startup's id either way. Saving again then replaces its impact
            // rows per item.
            long id = Scalar("INSERT OR IGNORE INTO startups (logon_ts, began_after, secs) VALUES (@t, @b, @s); SELECT id FROM startups WHERE logon_ts = @t;", ("@t", logonTs), ("@b", beganAfter), ("@s", secs));
            foreach (var (item, m) in items)
                Exec("INSERT OR REPLACE INTO impact (startup_id, item_id, cpu_ms, read_bytes, write_bytes, procs, start_ms) VALUES (@s, @i, @c, @r, @w, @p, @m)",
                    ("@s", id), ("@i", item), ("@c", m.Cpu), ("@r", m.Rd), ("@w", m.Wr), ("@p", m.Procs), ("@m", m.Start));
        });
    }

    /// <summary>
    /// Items missing from some recent startups are averaged only over the startups that have them.
    /// For example, CPU of 100, 200 and 300 ms across 3 of the last 5 startups gives CpuMs 200 and
    /// Startups 3.
    /// </summary>
    public Dictionary<string, ImpactAvg> ImpactAverages()
    {
        var result = new Dictionary<string, ImpactAvg>();
        lock (_gate)
        {
            using var c = Cmd("""
                SELECT item_id, avg(cpu_ms), avg(read_bytes), avg(write_bytes), avg(start_ms), count(*) FROM impact
                WHERE startup_id IN (SELECT id FROM startups ORDER BY id DESC LIMIT @n) GROUP BY item_id
                """, ("@n", RecentStartups));
            using var r = c.ExecuteReader();
            while (r.Read()) result[r.GetString(0)] = new ImpactAvg { CpuMs = r.GetDouble(1), ReadBytes = r.GetDouble(2), WriteBytes = r.GetDouble(3), StartMs = r.GetDouble(4), Startups = r.GetInt32(5) };
        }
        return result;
    }

    /// <summary>
    /// Newest first, with Items counted from impact rows per startup.
    /// </summary>
    public List<StartupRow> Startups(int limit = 30)
    {
        var list = new List<StartupRow>();
        lock (_gate)
        {
            using var c = Cmd("SELECT s.id, s.logon_ts, s.began_after, s.secs, (SELECT count(*) FROM impact i WHERE i.startup_id = s.id) FROM startups s ORDER BY s.id DESC LIMIT @n", ("@n", limit));
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add(new StartupRow { Id = r.GetInt64(0), LogonTs = r.GetInt64(1), BeganAfter = r.GetInt32(2), Secs = r.GetInt32(3), Items = r.GetInt32(4) });
        }
        return list;
    }

    /// <summary>Combined main + WAL file size in bytes (for the storage readout).</summary>
    public static long FileSize()
    {
        // Files that do not exist add nothing, so a missing database reports 0.
        long n = 0;
        // The empty suffix is the main database file and "-wal" is its write-ahead log.
        foreach (var f in new[] { "", "-wal" })
        {
            var fi = new FileInfo(Paths.DbFile + f);
            if (fi.Exists) n += fi.Length;
        }
        return n;
    }
}
