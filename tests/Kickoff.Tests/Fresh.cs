using Kickoff.Core;
using Xunit;

// Catalog and Licensing are static: one test at a time, each with its own data folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kickoff.Tests;

static class Fresh
{
    /// <summary>A new, empty data folder that KICKOFF_DATA points at.</summary>
    public static string Folder()
    {
        // A new GUID each call, so no test sees another's data.
        var dir = Path.Combine(Path.GetTempPath(), "kickoff-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("KICKOFF_DATA", dir);
        return dir;
    }

    public static Db Db()
    {
        Folder();
        // Created only after KICKOFF_DATA points at the new folder, so the Db opens there.
        return new Db();
    }

    public static StartupItem Item(string id, string command = "app.exe") => new()
    {
        Id = id, Source = id.Split('|')[0], Name = id.Split('|')[^1], Command = command,
    };
}
