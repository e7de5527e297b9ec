/*
 * Tests Export.Items, which writes a CSV with a header and one row per item. The rows show quoted
 * and escaped fields, state labels and impact columns. Also tests Demo.Load, which fills the
 * static Catalog and the database with sample items, startups and delays.
 */
using Kickoff.Core;
using Xunit;

namespace Kickoff.Tests;

public class ExportTests
{
    [Fact]
    public void Items_writes_a_header_and_one_row_per_item()
    {
        var dir = Fresh.Folder();
        var file = Path.Combine(dir, "list.csv");
        StartupItem[] items =
        [
            new() { Id = "run|HKCU|64|Chat", Name = "Chat, Inc", Publisher = "Say \"hi\"", State = ItemState.Delayed, DelaySeconds = 90, Source = "run" },
            new() { Id = "service|Spooler", Name = "Printer", State = ItemState.Delayed, DelaySeconds = 30, Source = "service" },
            new() { Id = "run|HKCU|64|Old", Name = "Old", Target = Path.Combine(dir, "gone.exe"), Exists = false, Source = "run" },
        ];
        // Impact is keyed by item id. Only Chat has an entry, and its 2000 ms shows up as High
        // with 2000 in a later column.
        var impact = new Dictionary<string, ImpactAvg> { ["run|HKCU|64|Chat"] = new() { CpuMs = 2000, Startups = 3 } };

        // The return value is the number of rows written.
        Assert.Equal(3, Export.Items(items, impact, file));

        var lines = File.ReadAllLines(file);
        Assert.Equal(4, lines.Length);
        // The header may start with a byte order mark, so it is trimmed before comparing.
        Assert.StartsWith("Name,Publisher,Source,State,Delay seconds,Impact,", lines[0].TrimStart('\uFEFF'));
        // A field containing a comma is quoted, and quotes inside it are doubled.
        Assert.StartsWith("\"Chat, Inc\",\"Say \"\"hi\"\"\",,Delayed,90,High,2000,", lines[1]);
        // Printer has no impact entry, so it reads "Not measured yet" with blank figures. Its
        // Delay seconds column is empty even though DelaySeconds is 30.
        Assert.StartsWith("Printer,,,Delayed,,Not measured yet,,,,0,", lines[2]);
        // An item with Exists false is written with the state Broken.
        Assert.StartsWith("Old,,,Broken,,Not measured yet,", lines[3]);
    }

    [Fact]
    public void Demo_load_fills_the_catalog_with_its_rows_startups_and_delays()
    {
        using var db = Fresh.Db();

        // Demo.Load fills both the static Catalog and the database passed in.
        Demo.Load(db);

        Assert.Equal(12, Catalog.Items.Count);
        Assert.Equal(3, db.Startups().Count);
        Assert.Equal(10, Catalog.Impact.Count);
        // The delays come back in Ord order with their seconds.
        Assert.Equal([("Team Chat", 60, 1), ("Game Launcher", 90, 2)], db.Delays().Select(d => (d.Name, d.Seconds, d.Ord)));
        Assert.True(Catalog.Find("Old Scanner Helper")!.Broken);
    }
}
