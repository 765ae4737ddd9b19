/*
 * Keeps the app's lasting state in one SQLite file at Paths.DbFile, in four tables: an operation
 * log, schedules, pending folders, and key/value state holding the settings as JSON. Db opens a
 * single connection in its constructor, and every public method runs its SQL while holding one
 * lock, so callers on different threads take turns. Logbook turns shred, wipe, TRIM and erase
 * reports into LogRow values and appends them through AddLog. Log reads them back, and ExportLog
 * writes them out as CSV. Dispose closes the connection, so no method should be called after it.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using System.Text;
using System.Linq;
using System.Text.Json;

namespace Cinder.Core;

/// <summary>
/// Synchronous=FULL: every log row and every settings change is fsynced, so the log still holds
/// after a crash or a power cut.
/// </summary>
public sealed class Db : IDisposable
{
    /// <summary>
    /// The one connection behind every command, opened in the constructor and never reopened.
    /// </summary>
    private readonly SqliteConnection _connection;
    /// <summary>
    /// Guards _connection. Every public method takes it, so a command and the reader it opens never
    /// overlap with another thread's work.
    /// </summary>
    private readonly object _gate = new();

    public Db()
    {
        // The folder has to exist before SQLite can create the database file inside it.
        Paths.EnsureDataDir();
        var b = new SqliteConnectionStringBuilder { DataSource = Paths.DbFile };
        _connection = new SqliteConnection(b.ToString());
        _connection.Open();
        // busy_timeout=5000 makes SQLite wait up to five seconds for a lock held by another
        // connection before it reports the database as busy.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA busy_timeout=5000;");
        // IF NOT EXISTS keeps the rows of a database that is already there. failures and names
        // hold JSON arrays, report holds JSON or '' for none, and scheduled and enabled are stored
        // as 0 or 1.
        Exec(@"CREATE TABLE IF NOT EXISTS log (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, kind TEXT NOT NULL, items INTEGER NOT NULL DEFAULT 0,
    bytes INTEGER NOT NULL DEFAULT 0, method TEXT NOT NULL DEFAULT '', drive_type TEXT NOT NULL DEFAULT '', result TEXT NOT NULL DEFAULT '',
    failures TEXT NOT NULL DEFAULT '[]', names TEXT NOT NULL DEFAULT '[]', report TEXT NOT NULL DEFAULT '', scheduled INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS schedules (id INTEGER PRIMARY KEY AUTOINCREMENT, kind TEXT NOT NULL, drive TEXT NOT NULL, every_days INTEGER NOT NULL,
    enabled INTEGER NOT NULL DEFAULT 1, last_run INTEGER NOT NULL DEFAULT 0, last_result TEXT NOT NULL DEFAULT '', created INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS pending (dir TEXT PRIMARY KEY, ts INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);");
    }

    public void Dispose() => _connection.Dispose();

    /// <summary>
    /// Builds a parameterized command but takes no lock, so the caller must hold _gate and dispose
    /// the command. A null value is sent as DBNull.
    /// </summary>
    private SqliteCommand Cmd(string sql, params (string, object?)[] args)
    {
        var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Runs a statement that returns no rows, under _gate.
    /// </summary>
    private void Exec(string sql, params (string, object?)[] args)
    {
        lock (_gate)
        {
            using var c = Cmd(sql, args);
            c.ExecuteNonQuery();
        }
    }

    // ---------- settings ----------

    public Settings LoadSettings()
    {
        lock (_gate)
        {
            using var c = Cmd("SELECT value FROM state WHERE key = 'settings'");
            // ExecuteScalar gives null when no settings row exists yet, and the as-cast also turns
            // a non-text value into null.
            var json = c.ExecuteScalar() as string;
            if (json == null) return new Settings();
            // JSON that does not parse, or the literal null, falls back to default settings
            // instead of throwing.
            try { return JsonSerializer.Deserialize<Settings>(json) ?? new Settings(); } catch { return new Settings(); }
        }
    }

    /// <summary>
    /// The upsert keeps a single row under the key 'settings' and replaces its value on each save.
    /// </summary>
    public void SaveSettings(Settings s) => Exec(
        "INSERT INTO state (key, value) VALUES ('settings', @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
        ("@v", JsonSerializer.Serialize(s)));

    // ---------- pending ----------

    public void AddPending(string dir) => Exec(
        "INSERT OR REPLACE INTO pending (dir, ts) VALUES (@d, @t)", ("@d", dir), ("@t", Fmt.Now));

    /// <summary>
    /// Removing a folder that is not listed changes nothing.
    /// </summary>
    public void RemovePending(string dir) => Exec("DELETE FROM pending WHERE dir = @d", ("@d", dir));

    /// <summary>
    /// There is no ORDER BY, so the folders come back in whatever order SQLite returns them.
    /// </summary>
    public List<string> Pending()
    {
        var list = new List<string>();
        lock (_gate)
        {
            using var c = Cmd("SELECT dir FROM pending");
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add(r.GetString(0));
        }
        return list;
    }

    // ---------- schedules ----------

    public List<Schedule> Schedules()
    {
        var list = new List<Schedule>();
        lock (_gate)
        {
            // Sorting by id returns the schedules in the order they were added.
            using var c = Cmd("SELECT id, kind, drive, every_days, enabled, last_run, last_result, created FROM schedules ORDER BY id");
            using var r = c.ExecuteReader();
            while (r.Read())
                list.Add(new Schedule
                {
                    Id = r.GetInt64(0), Kind = r.GetString(1), Drive = r.GetString(2), EveryDays = r.GetInt32(3),
                    Enabled = r.GetInt64(4) != 0, LastRun = r.GetInt64(5), LastResult = r.GetString(6), Created = r.GetInt64(7),
                });
        }
        return list;
    }

    /// <summary>
    /// s.Id is ignored and SQLite assigns the id. New schedules start enabled, with last_run 0, an
    /// empty last_result, and created set to now.
    /// </summary>
    public void AddSchedule(Schedule s) => Exec(
        "INSERT INTO schedules (kind, drive, every_days, enabled, created) VALUES (@k, @d, @e, 1, @c)",
        ("@k", s.Kind), ("@d", s.Drive), ("@e", s.EveryDays), ("@c", Fmt.Now));

    /// <summary>
    /// An id that does not exist matches no row and is silently ignored.
    /// </summary>
    public void SetScheduleEnabled(long id, bool on) => Exec(
        "UPDATE schedules SET enabled = @e WHERE id = @id", ("@e", on ? 1 : 0), ("@id", id));

    public void DeleteSchedule(long id) => Exec("DELETE FROM schedules WHERE id = @id", ("@id", id));

    /// <summary>
    /// Records when the schedule last ran and what came of it.
    /// </summary>
    public void MarkScheduleRun(long id, string result) => Exec(
        "UPDATE schedules SET last_run = @t, last_result = @r WHERE id = @id", ("@t", Fmt.Now), ("@r", result), ("@id", id));

    // ---------- log ----------

    /// <summary>There is no delete, and there is no edit.</summary>
    public long AddLog(LogRow row)
    {
        lock (_gate)
        {
            // The insert and last_insert_rowid() run as one command under _gate, so the id
            // returned belongs to this row. A Ts of 0 is replaced with the current time, and a
            // null Report is stored as '', which Log reads back as no report.
            using var c = Cmd(@"INSERT INTO log (ts, kind, items, bytes, method, drive_type, result, failures, names, report, scheduled)
VALUES (@t, @k, @i, @b, @m, @d, @r, @f, @n, @p, @s); SELECT last_insert_rowid();",
                ("@t", row.Ts == 0 ? Fmt.Now : row.Ts), ("@k", row.Kind), ("@i", row.Items), ("@b", row.Bytes),
                ("@m", row.Method), ("@d", row.DriveType), ("@r", row.Result),
                ("@f", JsonSerializer.Serialize(row.Failures)), ("@n", JsonSerializer.Serialize(row.Names)),
                ("@p", row.Report is null ? "" : JsonSerializer.Serialize(row.Report)), ("@s", row.Scheduled ? 1 : 0));
            // SQLite returns the row id as an integer, which arrives as a long.
            return (long)c.ExecuteScalar()!;
        }
    }

    public List<LogRow> Log()
    {
        var list = new List<LogRow>();
        lock (_gate)
        {
            // Newest rows come first.
            using var c = Cmd("SELECT id, ts, kind, items, bytes, method, drive_type, result, failures, names, report, scheduled FROM log ORDER BY id DESC");
            using var r = c.ExecuteReader();
            while (r.Read())
            {
                var row = new LogRow
                {
                    Id = r.GetInt64(0), Ts = r.GetInt64(1), Kind = r.GetString(2), Items = r.GetInt32(3), Bytes = r.GetInt64(4),
                    Method = r.GetString(5), DriveType = r.GetString(6), Result = r.GetString(7), Scheduled = r.GetInt64(11) != 0,
                };
                // If one JSON column fails to parse, the columns after it are skipped too, but the
                // row is still listed with the values filled so far.
                try
                {
                    row.Failures = JsonSerializer.Deserialize<List<string>>(r.GetString(8)) ?? new List<string>();
                    row.Names = JsonSerializer.Deserialize<List<string>>(r.GetString(9)) ?? new List<string>();
                    var rep = r.GetString(10);
                    if (rep.Length > 0) row.Report = JsonSerializer.Deserialize<DriveReport>(rep);
                } catch { }
                list.Add(row);
            }
        }
        return list;
    }

    /// <summary>Save the log as CSV, one line per operation, the oldest first.</summary>
    public void ExportLog(string file)
    {
        // Wraps a field in quotes and doubles any inner quotes, so He said "hi" becomes "He said
        // ""hi""".
        static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
        var sb = new StringBuilder();
        sb.Append("Date,Operation,Items,Bytes,Method,Drive type,Result,Scheduled,Failures,Names,Device model,Device serial,Verification\r\n");
        // Log returns newest first, so reversing it gives oldest first.
        foreach (var row in Log().AsEnumerable().Reverse())
        {
            // Numbers and yes/no are written unquoted. The list fields are joined with " | " into
            // one quoted field.
            sb.Append(string.Join(",", [
                Q(Fmt.Local(row.Ts).ToString("yyyy-MM-dd HH:mm:ss")), Q(row.Kind), row.Items, row.Bytes, Q(row.Method),
                Q(row.DriveType), Q(row.Result), row.Scheduled ? "yes" : "no",
                Q(string.Join(" | ", row.Failures)), Q(string.Join(" | ", row.Names)),
                Q(row.Report?.Model ?? ""), Q(row.Report?.Serial ?? ""), Q(row.Report?.Verification ?? ""),
            ])).Append("\r\n");
        }
        // UTF8Encoding(true) writes a byte order mark at the start, and an existing file is
        // overwritten.
        File.WriteAllText(file, sb.ToString(), new UTF8Encoding(true));
    }
}

/// <summary>
/// Builds one LogRow per finished operation, saves it with AddLog, and returns it with its new Id.
/// </summary>
public static class Logbook
{
    /// <summary>Log an operation that went through the planner, with its real failures. Saved names are an opt-in.</summary>
    public static LogRow Shred(Db db, ShredReport r, Plan plan, string kind = "Shred", bool scheduled = false)
    {
        // Settings are read again on every call, so a change to LogNames applies from the next
        // operation on.
        bool logNames = db.LoadSettings().LogNames;
        var failed = r.Items.Where(i => i.Outcome == Outcome.Failed).ToList();
        // Example Result: not cancelled, 10 destroyed, 2 failed, 1 left in free space gives
        // "Finished with problems: 10 destroyed, 2 failed, 1 with an old copy left in free space".
        var row = new LogRow
        {
            Kind = kind, Scheduled = scheduled,
            Items = r.Destroyed, Bytes = r.BytesOverwritten, Method = Pattern.Name(r.Method) + (r.Verified ? ", read back" : ""),
            DriveType = string.Join(", ", plan.Volumes.Select(v => v.Letter + " " + Drives.KindName(v.Kind)).Distinct()),
            Result = r.Cancelled
                ? $"Cancelled: {r.Destroyed} destroyed, {r.NotReached} not reached" + (r.Failed > 0 ? $", {r.Failed} failed" : "")
                : (r.Failed > 0 || r.LeftInFreeSpace.Count > 0
                    ? $"Finished with problems: {r.Destroyed} destroyed, {r.Failed} failed" +
                      (r.LeftInFreeSpace.Count > 0 ? $", {r.LeftInFreeSpace.Count} with an old copy left in free space" : "")
                    : $"Completed: {r.Destroyed} destroyed" + (r.LeftAlone > 0 ? $", {r.LeftAlone} left alone" : "")),
            // Failures are grouped: a thousand files on a dead drive is one line, not a thousand.
            Failures = logNames ? failed.Select(i => i.Path + ": " + i.Detail).ToList()
                : failed.GroupBy(i => Reason(i.Detail)).Select(g => g.Count() == 1 ? g.Key : $"{g.Count()} items: {g.Key}").ToList(),
            Names = logNames ? r.Items.Where(i => i.Outcome == Outcome.Destroyed).Select(i => i.Path).ToList() : new(),
        };
        // A dry run returns the row without saving it, so its Id keeps its default value.
        if (!r.DryRun) row.Id = db.AddLog(row);
        return row;
    }

    /// <summary>Strip the per-file detail so equal drive-side errors group together.</summary>
    private static string Reason(string detail)
    {
        // Details with a known prefix collapse into one fixed reason, so failures from different
        // files group into a single line.
        if (detail.StartsWith("In use")) return "In use by another program";
        if (detail.StartsWith("Refused")) return "Refused by Cinder's guard rails";
        // Only details that start with "It failed after" and contain ". " after their first
        // character are grouped this way.
        if (detail.IndexOf(". ", StringComparison.Ordinal) > 0 && detail.StartsWith("It failed after")) return "Failed part of the way through";
        // Otherwise the text before the first colon is used, so "Access denied: C:\a.txt" groups
        // as "Access denied". A detail without a colon is used whole.
        return detail.Contains(':') ? detail[..detail.IndexOf(':')] : detail;
    }

    public static LogRow Wipe(Db db, WipeReport r, bool scheduled = false)
    {
        // A free-space wipe is always saved, even when it failed or was cancelled. Its Message
        // becomes the single failure line when it did not succeed.
        var row = new LogRow
        {
            Kind = "Free space", Scheduled = scheduled, Items = r.TableFiles, Bytes = r.BytesWritten,
            Method = "One pass of random data", DriveType = r.Root.TrimEnd('\\') + " " + Drives.KindName(r.Kind),
            Result = (r.Ok ? "Completed. " : r.Cancelled ? "Cancelled. " : "Failed. ") + r.Message +
                     (r.CleanedUp ? "" : " Temporary files were left behind."),
            Failures = r.Ok ? new() : new List<string> { r.Message },
        };
        row.Id = db.AddLog(row);
        return row;
    }

    public static LogRow Trim(Db db, VolumeInfo v, HelperReply reply)
    {
        // A TRIM counts no items or bytes. The helper's message becomes the Result and, on
        // failure, the only failure line.
        var row = new LogRow { Kind = "TRIM", DriveType = v.Letter + " " + Drives.KindName(v.Kind), Method = "Windows TRIM (retrim)",
            Result = (reply.Ok ? "Completed. " : "Failed. ") + reply.Message, Failures = reply.Ok ? new() : new List<string> { reply.Message } };
        row.Id = db.AddLog(row);
        return row;
    }

    /// <summary>An Erase is one drive, one outcome; the report carries the drive details and the proof.</summary>
    public static LogRow Erase(Db db, DriveReport report, bool ok)
    {
        // The parentheses are added only when a connection is known, for example "SSD (USB)".
        var row = new LogRow
        {
            Kind = "Erase drive", Items = 1, Bytes = report.BytesWritten, Method = report.Method,
            DriveType = report.DriveType + (report.Connection == "" ? "" : " (" + report.Connection + ")"),
            Result = report.Result + " " + report.Formatted,
            Failures = ok ? new() : new List<string> { report.Result },
            Report = report,
        };
        row.Id = db.AddLog(row);
        return row;
    }
}
