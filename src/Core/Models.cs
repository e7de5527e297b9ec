namespace Kickoff.Core
{
    // The kinds of startup source, as used at the head of each item id.
    public static class Src
    {
        /// <summary>
        /// These values begin every item id built from them, so changing one changes those ids.
        /// </summary>
        public const string Run = "run";
        public const string RunOnce = "runonce";
        public const string Folder = "folder";
        public const string Task = "task";
        public const string Service = "service";
        public const string Store = "store";

        /// <summary>How each source is labelled to a user — shared by the window and the tray.</summary>
        public static string Group(string source) => source switch
        {
            Run or RunOnce => "Registry",
            Folder => "Startup folder",
            Task => "Scheduled task",
            Service => "Service",
            _ => "Store app",
        };
    }

    /// <summary>What the OS says about a file's identity, and whether a signature checks out.</summary>
    public sealed class FileFacts
    {
        public SignState Sign { get; set; }
        public string Signer { get; set; } = "";
        public string Company { get; set; } = "";
        public string Description { get; set; } = "";
    }

    /// <summary>
    /// Delayed means Kickoff starts the entry itself from a DelayRow. Only Delayed items are
    /// started by the watcher.
    /// </summary>
    public enum ItemState { Enabled, Disabled, Delayed }

    /// <summary>What a signature check found. Stored as an int: Unknown stays 0.</summary>
    public enum SignState { Unknown, Signed, Catalog, Package, Unsigned, Invalid, Missing }

    /// <summary>One scanned start-up entry.</summary>
    public sealed class StartupItem
    {
        public string Id { get; set; } = "";
        public string Source { get; set; } = "";
        public string SourceLabel { get; set; } = "";
        public string Name { get; set; } = "";
        public string Command { get; set; } = "";
        public string Location { get; set; } = "";
        public string Hive { get; set; } = "";
        public string Key { get; set; } = "";
        public string ValueName { get; set; } = "";
        public string Approved { get; set; } = "";
        public string FilePath { get; set; } = "";
        public string TaskPath { get; set; } = "";
        public string Arguments { get; set; } = "";
        public string WorkDir { get; set; } = "";
        public string Trigger { get; set; } = "";
        public string RunAs { get; set; } = "";
        public string Publisher { get; set; } = "";
        public string Signer { get; set; } = "";
        public string Description { get; set; } = "";
        public string ServiceName { get; set; } = "";
        /// <summary>
        /// Null when no file is known. Such items are never Broken and are never attributed
        /// processes.
        /// </summary>
        public string? Target { get; set; }
        public bool Parked { get; set; }
        public bool NeedsAdmin { get; set; }
        public bool CanDelay { get; set; }
        public bool Exists { get; set; }
        public bool ReadOnly { get; set; }
        public bool Microsoft { get; set; }
        public bool SharedHost { get; set; }
        public bool Driver { get; set; }
        public bool Security { get; set; }
        public bool Self { get; set; }
        public bool ServiceDelayed { get; set; }
        public int ServiceStart { get; set; }
        public int DelaySeconds { get; set; }
        public long DisabledAt { get; set; }     // Unix seconds
        public long FirstSeen { get; set; }      // Unix seconds
        public ItemState State { get; set; }
        public SignState Sign { get; set; }
        public FileIcon? Icon { get; set; }

        /// <summary>The file it starts is gone, so it does nothing at start-up.</summary>
        public bool Broken => Target != null && !Exists;

        /// <summary>
        /// Broken outranks State, so a disabled entry whose file is gone still reads "Broken".
        /// </summary>
        public string StateLabel => Broken ? "Broken" : State.ToString();
    }

    /// <summary>One line of the history: an entry added, removed or changed, and what the user decided.</summary>
    public sealed class EventRow
    {
        public long Id { get; set; }
        public long Ts { get; set; }
        public string ItemId { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Name { get; set; } = "";
        public string Source { get; set; } = "";
        public string Command { get; set; } = "";
        public string Publisher { get; set; } = "";
        public string Decision { get; set; } = "";
    }

    /// <summary>An entry that Kickoff starts itself, some seconds after sign-in.</summary>
    public sealed class DelayRow
    {
        /// <summary>
        /// Matches StartupItem.Id. Catalog.Refresh clears the row once that item is enabled, or
        /// gone from a source that read cleanly.
        /// </summary>
        public string ItemId { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Seconds after sign-in. The watcher still keeps at least two seconds between starts.
        /// </summary>
        public int Seconds { get; set; }
        /// <summary>
        /// Position in the user's order, counted from 1 in Demo.
        /// </summary>
        public int Ord { get; set; }
        public Launch Launch { get; set; } = new();
    }

    /// <summary>How a delayed entry is started: its command line, or a file with arguments.</summary>
    public sealed class Launch
    {
        /// <summary>
        /// When this is not empty it wins, and File and Arguments are used only if it fails to
        /// start.
        /// </summary>
        public string Command { get; set; } = "";
        public string File { get; set; } = "";
        public string Arguments { get; set; } = "";
        public string WorkDir { get; set; } = "";
    }

    /// <summary>One undoable step; Ops.Apply fills in the 'before' values. Stored as JSON.</summary>
    public sealed class Op
    {
        public string Kind { get; set; } = "";   // reg, task, taskdel, svc, file, delay
        public string Hive { get; set; } = "";
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public string Saved { get; set; } = "";
        public RegVal? Before { get; set; }
        public RegVal? After { get; set; }
        public bool BeforeOn { get; set; }
        public bool AfterOn { get; set; }
        public bool BeforeDelayed { get; set; }
        public bool AfterDelayed { get; set; }
        public int BeforeStart { get; set; }
        public int AfterStart { get; set; }
        public DelayRow? BeforeDelay { get; set; }
        public DelayRow? AfterDelay { get; set; }
    }

    /// <summary>A registry value: its RegistryValueKind's name and its data as text.</summary>
    public sealed class RegVal
    {
        public string Kind { get; set; } = "";
        public string Data { get; set; } = "";
    }

    /// <summary>What an action tells the page: one plain sentence.</summary>
    public sealed class ActionResult
    {
        /// <summary>
        /// False with Cancelled true means the person declined, not that the step failed.
        /// </summary>
        public bool Ok { get; init; }
        public bool Cancelled { get; init; }   // the person declined a prompt
        public string Message { get; init; } = "";

        public static ActionResult Done(string message) => new() { Ok = true, Message = message };
        /// <summary>
        /// Never sets Ok, so a cancelled result is also not Ok.
        /// </summary>
        public static ActionResult Fail(string message, bool cancelled = false) => new() { Cancelled = cancelled, Message = message };
    }
}
