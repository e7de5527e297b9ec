/*
 * Builds a fixed set of sample start-up items and fills the database and the shared catalogue with
 * them, so screens show a consistent state without scanning the machine. Item derives each row's
 * id, location, approval group and delay eligibility from its source. Load gives icons to rows
 * whose file exists here, saves three days of measured start-ups, records the delayed rows, and
 * finally hands the list to Catalog.Show. The impact figures passed to Show are read back from the
 * database after the saves, so the order of these steps matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Kickoff.Core
{
    /// <summary>
    /// Loads a repeatable set of made-up items, for screenshots.
    /// </summary>
    public static class Demo
    {
        /// <summary>
        /// Item puts HKLM or HKCU in front of this depending on the admin flag.
        /// </summary>
        const string RunUser = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// The id is the source, then "|demo|", then the name, so the part before the first bar is
        /// the source, as Catalog.Refresh expects when it checks delays. Only Run and Folder rows
        /// can be delayed. Signer copies the publisher only when the row is signed. FirstSeen goes
        /// back 20 days plus one day per character of the name: "OneDrive", with 8 characters, was
        /// first seen 28 days ago.
        /// </summary>
        static StartupItem Item(string source, string label, string name, string publisher,
            string description, string file, string command, ItemState state = ItemState.Enabled,
            SignState sign = SignState.Signed, int delay = 0, bool admin = false, bool exists = true)
            => new()
            {
                Id = source + "|demo|" + name,
                Source = source,
                SourceLabel = label,
                Name = name,
                Publisher = publisher,
                Description = description,
                Target = file,
                Command = command,
                Exists = exists,
                Sign = sign,
                Signer = sign == SignState.Signed ? publisher : "",
                State = state,
                DelaySeconds = delay,
                CanDelay = source == Src.Run || source == Src.Folder,
                NeedsAdmin = admin,
                Location = source switch
                {
                    Src.Run => (admin ? @"HKLM\" : @"HKCU\") + RunUser,
                    Src.Folder => @"C:\Users\You\AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup",
                    Src.Task => @"\" + name,
                    Src.Service => @"HKLM\SYSTEM\CurrentControlSet\Services\" + name.Replace(" ", ""),
                    _ => "",
                },
                Approved = source == Src.Run ? "Run" : source == Src.Folder ? "StartupFolder" : "",
                Trigger = source == Src.Task ? "At sign-in" : "",
                FirstSeen = Fmt.Now - 86400L * (20 + name.Length),
            };

        public static void Load(Db db)
        {
            // Some rows point at real files on this machine, so they get real icons.
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // These two rows get a real icon only if File.Exists finds the file on this machine;
            // otherwise their Icon stays null.
            string onedrive = pf + @"\Microsoft OneDrive\OneDrive.exe";
            string edge = pf86 + @"\Microsoft\Edge\Application\msedge.exe";

            // Names must stay unique, because the usage table below finds rows by name and First
            // throws if a name is missing.
            var items = new List<StartupItem>
            {
                Item(Src.Run, "Registry: Run (this user)", "Photo Studio Cloud", "Brightframe Software",
                    "Cloud sync and update service",
                    @"C:\Program Files\Brightframe\Photo Studio\CloudSync.exe",
                    @"""C:\Program Files\Brightframe\Photo Studio\CloudSync.exe"" --background"),
                Item(Src.Run, "Registry: Run (this user)", "Game Launcher", "Northwind Games",
                    "Launcher and updater",
                    @"C:\Program Files (x86)\Northwind\Launcher\Launcher.exe",
                    @"""C:\Program Files (x86)\Northwind\Launcher\Launcher.exe"" -silent",
                    ItemState.Delayed, delay: 90),
                Item(Src.Run, "Registry: Run (this user)", "OneDrive", "Microsoft Corporation",
                    "Microsoft OneDrive", onedrive, $"\"{onedrive}\" /background"),
                Item(Src.Run, "Registry: Run (this user)", "Team Chat", "Lumen Labs Inc.", "Team Chat",
                    @"C:\Users\You\AppData\Local\TeamChat\TeamChat.exe",
                    @"""C:\Users\You\AppData\Local\TeamChat\TeamChat.exe"" --start-minimised",
                    ItemState.Delayed, delay: 60),
                Item(Src.Run, "Registry: Run (this user)", "Microsoft Edge", "Microsoft Corporation",
                    "Microsoft Edge", edge, $"\"{edge}\" --no-startup-window --win-session-start"),
                Item(Src.Folder, "Startup folder (this user)", "Music Player", "Halfnote AB",
                    "Music Player", @"C:\Users\You\AppData\Roaming\MusicPlayer\MusicPlayer.exe",
                    @"""C:\Users\You\AppData\Roaming\MusicPlayer\MusicPlayer.exe"" --autostart", ItemState.Disabled),
                Item(Src.Run, "Registry: Run (all users)", "Windows Security", "Microsoft Corporation",
                    "Windows Security notification icon", sys + @"\SecurityHealthSystray.exe",
                    @"%windir%\system32\SecurityHealthSystray.exe", admin: true),
                Item(Src.Service, "Windows service", "Printer Status Monitor", "Corvid Imaging",
                    "Printer status and ink levels", @"C:\Program Files\Corvid\Printer\StatusService.exe",
                    @"""C:\Program Files\Corvid\Printer\StatusService.exe""", admin: true),
                Item(Src.Task, "Scheduled task", "PDF Reader Update Task", "Quillsoft Ltd.",
                    "Update helper", @"C:\Program Files\Quillsoft\Reader\Updater.exe",
                    @"""C:\Program Files\Quillsoft\Reader\Updater.exe"" /logon", admin: true),
                Item(Src.Run, "Registry: Run (all users)", "Audio Console", "Tessera Audio",
                    "Audio control panel", @"C:\Program Files\Tessera\Audio\Console.exe",
                    @"""C:\Program Files\Tessera\Audio\Console.exe"" -s", admin: true),
                // An unsigned entry and one whose file is gone.
                Item(Src.Run, "Registry: Run (this user)", "Screenshot Tool", "", "",
                    @"C:\Tools\Snip\snip.exe", @"C:\Tools\Snip\snip.exe /tray",
                    sign: SignState.Unsigned),
                Item(Src.Run, "Registry: Run (this user)", "Old Scanner Helper", "", "",
                    @"C:\Program Files (x86)\ScanMate\ScanHelper.exe",
                    @"""C:\Program Files (x86)\ScanMate\ScanHelper.exe"" /startup",
                    sign: SignState.Unknown, exists: false),
            };
            // Index 6 is the seventh row, Windows Security; reordering the list would move this
            // flag to another row.
            items[6].Security = true;

            // Rows whose file exists carry its icon.
            foreach (var item in items)
                item.Icon = item.Target != null && File.Exists(item.Target)
                    ? new FileReader(db).Icon(item.Target) : null;

            // A believable sample of measured start-ups.
            (string name, int cpu, double read, double write, double first)[] usage =
            {
                ("Photo Studio Cloud", 4280, 86, 21, 9),
                ("Game Launcher", 2950, 64, 12, 92),
                ("OneDrive", 1840, 38, 6.5, 7),
                ("Team Chat", 1460, 41, 9.8, 61),
                ("Microsoft Edge", 780, 12, 2.1, 11),
                ("Printer Status Monitor", 520, 3.4, 0.6, 0),
                ("PDF Reader Update Task", 410, 1.9, 0.3, 14),
                ("Audio Console", 240, .21, .02, 6),
                ("Windows Security", 95, .14, .01, 5),
                ("Screenshot Tool", 60, .09, 0, 8),
            };
            for (var c = 0; c < 3; c++)
            {
                // The factor is 0.93, 1.00 and 1.07 on the three passes, so the saved start-ups
                // vary a little around the table's figures.
                var wobble = 1 + (c - 1) * .07;
                var usages = new Dictionary<string, (long cpu, long read, long write, int count, long firstMs)>();
                // CPU stays in milliseconds, read and write turn megabytes into bytes, and the
                // first start turns seconds into milliseconds, which is not scaled. For example,
                // Photo Studio Cloud on the first pass gets 3980 ms of CPU (4280 × 0.93,
                // truncated) and 83,865,108 bytes read. Music Player and Old Scanner Helper are
                // not in the table, so they get no usage.
                foreach (var u in usage)
                    usages[items.First(i => i.Name == u.name).Id] = ((long)(u.cpu * wobble),
                        (long)(u.read * 1048576d * wobble), (long)(u.write * 1048576d * wobble), 1,
                        (long)(u.first * 1000));
                // The timestamp is 2 days and 9 hours ago on the first pass and 9 hours ago on the
                // last, so the start-ups are saved oldest first.
                db.SaveStartup(Fmt.Now - 86400L * (2 - c) - 32400, 4 + c, 300, usages);
            }

            // The delayed rows, shortest delay first.
            var order = 1;
            // Ord counts up from 1 in order of delay, so Team Chat (60 s) gets 1 and Game Launcher
            // (90 s) gets 2. Each launch carries only the command line.
            foreach (var delayed in items.Where(i => i.State == ItemState.Delayed).OrderBy(i => i.DelaySeconds))
                db.SetDelay(delayed.Id, new DelayRow
                {
                    ItemId = delayed.Id, Name = delayed.Name, Seconds = delayed.DelaySeconds,
                    Ord = order++, Launch = new Launch { Command = delayed.Command },
                });

            // Show replaces the items and impact, clears Failed and raises Changed. The averages
            // are read only after the saves above.
            Catalog.Show(items, db.ImpactAverages());
        }
    }
}
