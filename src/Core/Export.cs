/*
 * Writes startup items to a CSV file, one row per item under a fixed header, matching each item to
 * its measured impact by Id. Every field is quoted through Cell, and SignText supplies the Signed
 * column.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Kickoff.Core;

/// <summary>Exporting the list to a CSV file.</summary>
public static class Export
{
    /// <summary>
    /// Returns the count of data rows written, header excluded.
    /// </summary>
    public static int Items(IEnumerable<StartupItem> items, IReadOnlyDictionary<string, ImpactAvg> impact, string file)
    {
        // The false flag overwrites any existing file, and the true flag writes a UTF-8 byte order
        // mark first.
        using var w = new StreamWriter(file, false, new UTF8Encoding(true));
        w.Write("Name,Publisher,Source,State,Delay seconds,Impact,Average CPU ms,Average read bytes,Average written bytes,Start-ups measured,Command,File,File exists,Signed,Signed by,Location,First seen\r\n");
        int n = 0;
        foreach (var it in items)
        {
            // Items with no impact entry leave imp null, so the impact columns fall back to "Not
            // measured yet", blanks and a start-up count of 0.
            impact.TryGetValue(it.Id, out var imp);
            string[] row =
            {
                it.Name, it.Publisher, it.SourceLabel,
                it.StateLabel,
                it.State == ItemState.Delayed && it.Source != Src.Service ? it.DelaySeconds.ToString() : "",
                imp?.Level ?? "Not measured yet",
                imp?.CpuMs.ToString("0", CultureInfo.InvariantCulture) ?? "",
                imp?.ReadBytes.ToString("0", CultureInfo.InvariantCulture) ?? "",
                imp?.WriteBytes.ToString("0", CultureInfo.InvariantCulture) ?? "",
                imp?.Startups.ToString() ?? "0",
                it.Command,
                it.Target ?? "",
                it.Target == null ? "Unknown" : (it.Exists ? "Yes" : "No"),
                SignText(it), it.Signer, it.Location,
                it.FirstSeen > 0 ? Fmt.Local(it.FirstSeen).ToString("yyyy-MM-dd HH:mm:ss") : ""
            };
            w.Write(string.Join(",", row.Select(Cell)) + "\r\n");
            n++;
        }
        return n;
    }

    public static string SignText(StartupItem it) => it.Sign switch
    {
        SignState.Signed => "Yes",
        SignState.Catalog => "Yes (Windows catalog)",
        SignState.Package => "Yes (Store package)",
        SignState.Unsigned => "No",
        SignState.Invalid => "Signature not valid",
        _ => "Unknown"
    };

    private static string Cell(string? s)
    {
        s ??= "";
        // Fields holding a comma, quote or line break are quoted with inner quotes doubled, so
        // a"b,c becomes "a""b,c".
        return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : s;
    }
}
