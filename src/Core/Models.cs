namespace Kickoff.Core
{
    // The kinds of startup source, as used at the head of each item id.
    public static class Src
    {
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
}
