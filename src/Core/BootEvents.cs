using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Kickoff.Core;

/// <summary>One boot as Windows timed it (event 100). Times in milliseconds.</summary>
public sealed class Boot
{
    public long Ts { get; set; }            // Unix seconds
    public long BootMs { get; set; }
    public long MainPathMs { get; set; }    // until the desktop appeared
    public long PostBootMs { get; set; }    // from the desktop until the PC settled
}

/// <summary>Something Windows found slowed a boot (events 101–110). Times in milliseconds.</summary>
public sealed class Degradation
{
    public long Ts { get; set; }            // Unix seconds
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";  // FriendlyName, else Name
    public string File { get; set; } = "";  // the Name data: a file, a driver or a service
    public long TotalMs { get; set; }
    public long DegradedMs { get; set; }
}

/// <summary>
/// Windows's own record of start-ups: the Diagnostics-Performance log. Event 100 times each
/// boot (BootTime, MainPathBootTime, BootPostBootTime); 101–110 each name what was slow,
/// with Name, FriendlyName (101, 102, 103 and 109 only), TotalTime and DegradationTime.
/// </summary>
public static class BootEvents
{
    private const string LogName = "Microsoft-Windows-Diagnostics-Performance/Operational";

    // The provider's messages for 101–110, cut to one word a table can hold.
    private static readonly Dictionary<int, string> Kinds = new()
    {
        [101] = "Application",      // took longer than usual to start up
        [102] = "Driver",           // took longer to initialize
        [103] = "Service",          // startup service took longer than expected
        [104] = "Core system",      // core system took longer to initialize
        [105] = "Prefetching",      // foreground optimizations took longer
        [106] = "Prefetching",      // background optimizations took longer
        [107] = "Machine policy",   // applying machine policy slowed start-up
        [108] = "User policy",      // applying user policy slowed start-up
        [109] = "Device",           // took longer to initialize
        [110] = "Session manager",  // its initialization slowed start-up
    };

    /// <summary>Up to <paramref name="max"/> events, newest first. Never throws: when the
    /// log cannot be read, problem says why in one sentence.</summary>
    public static (List<Boot> boots, List<Degradation> degradations, string? problem) Read(int max)
    {
        var boots = new List<Boot>();
        var degradations = new List<Degradation>();
        try
        {
            var query = new EventLogQuery(LogName, PathType.LogName,
                "*[System[(EventID >= 100 and EventID <= 110)]]") { ReverseDirection = true };
            using var reader = new EventLogReader(query);
            for (var n = 0; n < max; n++)
            {
                using var record = reader.ReadEvent();
                if (record == null) break;
                Add(record, boots, degradations);
            }
            return (boots, degradations, null);
        }
        catch (EventLogNotFoundException)
        {
            return (boots, degradations, "This PC does not keep Windows's start-up performance log, so there are no figures from Windows to show.");
        }
        catch (UnauthorizedAccessException)
        {
            return (boots, degradations, "Windows lets only administrators read its start-up performance log on this PC; run Kickoff as administrator to see it.");
        }
        catch (Exception e)
        {
            Log.Write($"Boot events: {e}");
            return (boots, degradations, "Windows's start-up performance log could not be read; the reason is in Kickoff's log.");
        }
    }

    private static void Add(EventRecord record, List<Boot> boots, List<Degradation> degradations)
    {
        if (record.TimeCreated is not { } created) return;
        var ts = new DateTimeOffset(created.ToUniversalTime(), TimeSpan.Zero).ToUnixTimeSeconds();
        var data = Data(record);
        if (record.Id == 100)
        {
            boots.Add(new Boot
            {
                Ts = ts,
                BootMs = Number(data, "BootTime"),
                MainPathMs = Number(data, "MainPathBootTime"),
                PostBootMs = Number(data, "BootPostBootTime"),
            });
        }
        else if (Kinds.TryGetValue(record.Id, out var kind))
        {
            var file = Text(data, "Name");
            var friendly = Text(data, "FriendlyName");
            degradations.Add(new Degradation
            {
                Ts = ts,
                Kind = kind,
                Name = friendly != "" ? friendly : file,
                File = file,
                TotalMs = Number(data, "TotalTime"),
                DegradedMs = Number(data, "DegradationTime"),
            });
        }
    }

    // The named <Data> values of the event's XML. By local name, so the schema's
    // namespace (or its absence) does not matter.
    private static Dictionary<string, string> Data(EventRecord record)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in XDocument.Parse(record.ToXml()).Descendants().Where(e => e.Name.LocalName == "Data"))
        {
            var name = (string?)d.Attribute("Name");
            if (!string.IsNullOrEmpty(name)) values[name] = d.Value.Trim();
        }
        return values;
    }

    private static string Text(Dictionary<string, string> data, string name)
        => data.TryGetValue(name, out var v) ? v : "";

    private static long Number(Dictionary<string, string> data, string name)
        => long.TryParse(Text(data, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>The records that name this item's file or its service, newest first.</summary>
    public static List<Degradation> For(StartupItem item, List<Degradation> degradations)
    {
        // A shared host's file is svchost.exe, which names every service in it, not this one.
        var file = item.Target != null && !item.SharedHost ? Path.GetFileName(item.Target) : "";
        return degradations
            .Where(d => d.File != "" &&
                        (file != "" && string.Equals(Path.GetFileName(d.File), file, StringComparison.OrdinalIgnoreCase) ||
                         item.ServiceName != "" && string.Equals(d.File, item.ServiceName, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(d => d.Ts)
            .ToList();
    }
}
