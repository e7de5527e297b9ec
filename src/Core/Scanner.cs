/*
 * Builds one flat list of startup entries from five places: registry Run and RunOnce values, the
 * two Startup folders, scheduled tasks, services, and Store app startup tasks. Scan runs each
 * reader inside a guard that logs any exception and records the source name in Failed, so one
 * broken source leaves the others intact. A second pass then fills in file facts, publisher,
 * security and self flags, service read-only status and stored delays. ServiceProtected is a
 * separate static check that reuses ReadService and IsMicrosoft without a full scan.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;

namespace Kickoff.Core;

/// <summary>
/// Collects everything that starts with Windows: Run and RunOnce values, the Startup folders,
/// scheduled tasks with a start-up or sign-in trigger, services and Store apps.
/// </summary>
public sealed class Scanner(Db db)
{
    /// <summary>
    /// Each Run and RunOnce key is read under both paths, so 64-bit and 32-bit registrations both
    /// appear; the 32-bit path also sets "32" in the item id.
    /// </summary>
    const string CurrentVersion = @"Software\Microsoft\Windows\CurrentVersion";
    const string CurrentVersion32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion";
    public const string ApprovedRoot = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";
    /// <summary>
    /// RunOnce keys are also searched for a subkey of this name, and every value found there is
    /// listed as disabled.
    /// </summary>
    public const string ParkedKey = "KickoffDisabled";
    /// <summary>which sources failed to read this round</summary>
    public HashSet<string> Failed { get; } = [];
    /// <summary>
    /// Shares the same Db as the scanner and supplies signature, version and icon details for each
    /// target file that exists.
    /// </summary>
    readonly FileReader _files = new(db);

    // where Store apps keep their per-user startup state, and where the installed packages are listed
    const string AppData = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData";
    const string Packages = @"Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

    /// <summary>
    /// Results are rebuilt on every call; Failed describes only the most recent call.
    /// </summary>
    public List<StartupItem> Scan()
    {
        var items = new List<StartupItem>();
        Failed.Clear();
        // Keyed by item id, so a delay record applies only when a scanned item produces exactly
        // the same id string; duplicate ids from the store make ToDictionary throw before any
        // source is read.
        var delays = db.Delays().ToDictionary(d => d.ItemId);
        // Items a reader added before it threw stay in the list, so a failed source can still
        // contribute a partial set.
        void Source(string source, Action work)
        {
            try { work(); }
            catch (Exception ex)
            {
                Failed.Add(source);
                Log.Write($"Scan of {source}: {ex.Message}");
            }
        }
        Source(Src.Run, () =>
        {
            // this user and all users, 64-bit and 32-bit views
            foreach (var (hive, hiveName, label) in new (RegistryKey key, string hiveName, string label)[]
                {
                    (Registry.CurrentUser, "HKCU", "this user"),
                    (Registry.LocalMachine, "HKLM", "all users"),
                })
            foreach (var (path, suffix, approved) in new[] { (CurrentVersion, "", "Run"), (CurrentVersion32, ", 32-bit", "Run32") })
            {
                // Two hives times two views gives four Run and four RunOnce reads; only Run passes
                // an approval subkey ("Run" or "Run32"), so RunOnce values never consult
                // StartupApproved.
                RegistryRun(items, hive, hiveName, $@"{path}\Run", Src.Run, $"Registry: Run ({label}{suffix})", approved);
                RegistryRun(items, hive, hiveName, $@"{path}\RunOnce", Src.RunOnce, $"Registry: RunOnce ({label}{suffix})", "");
            }
        });
        Source(Src.Folder, () =>
        {
            Folder(items, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "user", "HKCU", "Startup folder (this user)");
            Folder(items, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "common", "HKLM", "Startup folder (all users)");
        });
        Source(Src.Task, () => Tasks(items));
        Source(Src.Service, () => Services(items));
        Source(Src.Store, () => StoreApps(items));
        // Both registry sources are read inside the single Src.Run guard, so a failure there has
        // to be reported for RunOnce too.
        if (Failed.Contains(Src.Run)) Failed.Add(Src.RunOnce); // the same two registry values
        var ourselves = Environment.ProcessPath ?? "";
        foreach (var item in items)
        {
            // Store items are skipped because their Target is a package folder and StoreApps
            // already set Exists; items with no Target keep their defaults.
            if (item.Target != null && item.Source != Src.Store)
            {
                item.Exists = File.Exists(item.Target);
                if (item.Exists)
                {
                    var f = _files.Facts(item.Target!);
                    item.Sign = f.Sign;
                    item.Signer = f.Signer;
                    // The signer wins only when the file is Signed or Invalid and the signer is
                    // non-empty; otherwise company, then signer. Example: a catalog-signed file
                    // with Company "Contoso" reports "Contoso".
                    item.Publisher = f.Signer != "" && f.Sign is SignState.Signed or SignState.Invalid ? f.Signer
                        : f.Company != "" ? f.Company : f.Signer;
                    item.Description = f.Description;
                    item.Icon = _files.Icon(item.Target);
                    item.Microsoft = IsMicrosoft(f);
                }
            }
            // Matched on name, publisher, description and bare file name together, so one hit in
            // any of them flags the item.
            item.Security = SecurityWords.IsMatch($"{item.Name} {item.Publisher} {item.Description} {Path.GetFileName(item.Target ?? "")}");
            // Also true for the HKCU Run value named "Kickoff", even if its target path differs
            // from the running executable.
            item.Self = item.Target != null && string.Equals(item.Target, ourselves, StringComparison.OrdinalIgnoreCase)
                || item is { Source: Src.Run, Hive: "HKCU", ValueName: "Kickoff" };
            if (item.Source == Src.Service)
            {
                // Services are only flagged read-only here, after the file pass has set Microsoft.
                item.ReadOnly = item.Microsoft || item.Driver;
            }
            // A stored delay only turns a Disabled item into Delayed; a delay record for an item
            // that is currently enabled is ignored.
            if (delays.TryGetValue(item.Id, out var d) && item.State == ItemState.Disabled)
            {
                item.State = ItemState.Delayed;
                item.DelaySeconds = d.Seconds;
            }
            if (item.Broken) item.CanDelay = false;
        }
        return items;
    }

    // A Microsoft signer on a signed file; a catalog signature counts only when the file's company is Microsoft as well.
    static bool IsMicrosoft(FileFacts facts) => facts.Sign is SignState.Signed or SignState.Catalog
        && facts.Signer.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)
        && (facts.Sign != SignState.Catalog || facts.Company.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase));

    // True for a service that must not be touched: unreadable, a driver, or a Microsoft-signed file.
    public static bool ServiceProtected(string name)
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
        // A missing key, or a key that ReadService rejects (no Start/Type, or not a service
        // process), counts as protected; passing null for the known list disables the start-type
        // filter.
        if (key == null || ReadService(name, key, null) is not { } item) return true;
        if (item.Driver) return true;
        // A service whose file cannot be found is not protected, so it can still be changed.
        if (item.Target == null || !File.Exists(item.Target)) return false;
        var (sign, signer) = Native.Signature(item.Target);
        return IsMicrosoft(new FileFacts
        {
            Sign = sign,
            Signer = signer,
            Company = FileVersionInfo.GetVersionInfo(item.Target).CompanyName ?? "",
        });
    }

    // The low bit of the first byte marks the item off; from 12 bytes on, a FILETIME at offset 4 says since when.
    static (bool off, long at) ApprovedState(RegistryKey hive, string approved, string name)
    {
        // The approval list lives under ApprovedRoot in the same hive as the entry, in a subkey
        // such as Run, Run32 or StartupFolder.
        using var key = hive.OpenSubKey(ApprovedRoot + @"\" + approved);
        // A missing value, an empty array or an even first byte all mean "not disabled". Example:
        // first byte 3 gives off, first byte 2 gives on.
        if (key?.GetValue(name) is not byte[] bytes || bytes.Length < 1 || (bytes[0] & 1) == 0) return (false, 0);
        long at = 0;
        if (bytes.Length >= 12)
        {
            var fileTime = BitConverter.ToInt64(bytes, 4);
            if (fileTime > 0)
            {
                // An out-of-range FILETIME throws here; the catch leaves the time at 0 while the
                // item still counts as off.
                try { at = DateTimeOffset.FromFileTime(fileTime).ToUnixTimeSeconds(); }
                catch { }
            }
        }
        return (true, at);
    }

    void RegistryRun(List<StartupItem> items, RegistryKey hive, string hiveName, string keyPath, string source, string label, string approved)
    {
        // A missing key is not an error: the hive or view simply has no entries.
        using var key = hive.OpenSubKey(keyPath);
        if (key == null) return;
        // Reads every value of either the key itself or its parked subkey into items, with parked
        // marking the second case.
        void From(RegistryKey from, bool parked)
        {
            foreach (var name in from.GetValueNames())
            {
                // A value with no name holds the key's own default string, which would otherwise be
                // listed as an item called an empty string.
                if (name == "") continue;
                // Read as stored, without expanding environment variables; values that are not strings are skipped.
                if (from.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string raw) continue;
                var item = new StartupItem
                {
                    Id = $"{source}|{hiveName}|{(keyPath.Contains("WOW6432Node") ? "32" : "64")}|{name}",
                    Source = source,
                    SourceLabel = label,
                    Name = name,
                    Command = raw,
                    Location = hiveName + @"\" + keyPath,
                    Hive = hiveName,
                    Key = keyPath,
                    ValueName = name,
                    Approved = approved,
                    Parked = parked,
                    NeedsAdmin = hiveName == "HKLM",
                    // RunOnce entries are deleted as they run: there is nothing to stop and nothing to delay.
                    CanDelay = source == Src.Run,
                    Target = CommandLine.Target(raw),
                };
                // Parked values are disabled without looking at StartupApproved; only unparked
                // values with an approval subkey are checked there.
                if (parked) { item.State = ItemState.Disabled; }
                else if (approved != "" && ApprovedState(item.Hive == "HKCU" ? Registry.CurrentUser : Registry.LocalMachine, item.Approved, item.ValueName) is { off: true, at: var at })
                { item.State = ItemState.Disabled; item.DisabledAt = at; }
                items.Add(item);
            }
        }
        // The key's own values come first; the parked subkey is read only for RunOnce keys.
        From(key, false);
        if (source == Src.RunOnce)
        {
            using var shelf = key.OpenSubKey(ParkedKey);
            if (shelf != null) From(shelf, true);
        }
    }

    /// <summary>
    /// Only files directly in the folder are listed; subfolders are not walked.
    /// </summary>
    void Folder(List<StartupItem> items, string folder, string scope, string hiveName, string label)
    {
        // An empty or missing folder path yields no items rather than an exception.
        if (folder == "" || !Directory.Exists(folder)) return;
        var hive = hiveName == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;
        foreach (var file in Directory.GetFiles(folder))
        {
            var name = Path.GetFileName(file);
            // The folder's own settings file is not a startup item.
            if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            // The id keeps the extension so "a.lnk" and "a.exe" stay distinct, while the shown
            // name drops it.
            var item = new StartupItem
            {
                Id = $"{Src.Folder}|{scope}|{name}",
                Source = Src.Folder,
                SourceLabel = label,
                Name = Path.GetFileNameWithoutExtension(file),
                Command = file,
                Location = folder,
                Hive = hiveName,
                FilePath = file,
                ValueName = name,
                Approved = "StartupFolder",
                NeedsAdmin = hiveName == "HKLM",
                CanDelay = true,
                Target = file,
            };
            // Only a shortcut with a non-empty target is rewritten; any other file keeps its own
            // path as both command and target.
            if (Path.GetExtension(file).Equals(".lnk", StringComparison.OrdinalIgnoreCase)
                && Native.ReadShortcut(file) is (var target, var args, _) && target != "")
            {
                // A shortcut lists the program it points at, quoted, followed by its arguments.
                var expanded = Environment.ExpandEnvironmentVariables(target);
                // Example: target "%ProgramFiles%\A\a.exe" with args "-min" becomes "\"<expanded
                // path>\A\a.exe\" -min"; with no args only the quoted path remains.
                item.Command = args == "" ? "\"" + expanded + "\"" : "\"" + expanded + "\" " + args;
                // Falls back to the expanded target when no program can be parsed from the rebuilt
                // command.
                item.Target = CommandLine.Target(item.Command) ?? expanded;
            }
            // The approval value is looked up by the full file name in the hive that matches the
            // folder's scope.
            var (approvedOff, at) = ApprovedState(hive, "StartupFolder", name);
            if (approvedOff) { item.State = ItemState.Disabled; item.DisabledAt = at; }
            items.Add(item);
        }
    }

    // Scheduled tasks are read through the task scheduler's COM interface, starting at the root folder.
    void Tasks(List<StartupItem> items)
    {
        dynamic sched = TaskScheduler.Connect();
        object root = sched.GetFolder("\\");
        // Both the user name and the SID are passed, so tasks registered under either form count
        // as this user's.
        using var identity = WindowsIdentity.GetCurrent();
        TaskFolder(root, items, Environment.UserName, identity.User?.Value);
    }

    // Only tasks triggered at system start-up or at sign-in are listed; subfolders are walked in turn.
    static void TaskFolder(dynamic folder, List<StartupItem> items, string me, string? sid)
    {
        // Each task has its own try, so one unreadable task is logged and skipped while the rest
        // of the folder is still read.
        foreach (dynamic task in (IEnumerable)folder.GetTasks(1))
        {
            try
            {
                dynamic definition = task.Definition;
                var triggers = new List<string>();
                foreach (dynamic trigger in (IEnumerable)definition.Triggers)
                {
                    var type = (int)trigger.Type;
                    // Only these two trigger types are kept; a task with neither is skipped by the
                    // next check.
                    if (type == 8) triggers.Add("At system start-up");
                    else if (type == 9) triggers.Add("At sign-in");
                }
                if (triggers.Count == 0) continue;
                string path = (string)task.Path;
                string command = "", arguments = "", workDir = "";
                foreach (dynamic action in (IEnumerable)definition.Actions)
                {
                    // Only the first action of type 0 supplies the command; if there is none,
                    // command stays empty and the item shows the placeholder text with no Target.
                    if ((int)action.Type != 0) continue;
                    string program = (string)action.Path ?? "";
                    arguments = (string)action.Arguments ?? "";
                    workDir = (string)action.WorkingDirectory ?? "";
                    // A path with a space is quoted unless it already starts with a quote.
                    // Example: C:\Program Files\x.exe with "/s" gives "\"C:\Program Files\x.exe\"
                    // /s".
                    command = (program.Contains(' ') && !program.StartsWith('"') ? "\"" + program + "\"" : program)
                        + (arguments == "" ? "" : " " + arguments);
                    break;
                }
                string runAs = (string)definition.Principal.UserId ?? "";
                // When no user is set, the group the task runs as is shown instead.
                if (runAs == "") runAs = (string)definition.Principal.GroupId ?? "";
                bool highest = (int)definition.Principal.RunLevel == 1;
                // Example: "PC\alice" matches user "alice" through the backslash suffix test; a
                // bare name or the user's SID matches exactly.
                bool mine = runAs.EndsWith("\\" + me, StringComparison.OrdinalIgnoreCase)
                    || runAs.Equals(me, StringComparison.OrdinalIgnoreCase)
                    || runAs.Equals(sid, StringComparison.OrdinalIgnoreCase);
                // Tasks under \Microsoft\Windows\ are marked both read-only and Microsoft without
                // checking any file.
                bool windows = path.StartsWith(@"\Microsoft\Windows\", StringComparison.OrdinalIgnoreCase);
                string taskName = (string)task.Name;
                bool enabled = (bool)task.Enabled;
                // A task can be delayed only when it runs a program, belongs to this user, runs
                // without highest privileges, and every trigger it has is sign-in; repeated
                // trigger labels are shown once.
                items.Add(new StartupItem
                {
                    Id = $"{Src.Task}|{path}",
                    Source = Src.Task,
                    SourceLabel = "Scheduled task",
                    Name = taskName,
                    Location = path,
                    TaskPath = path,
                    Command = command == "" ? "(runs a built-in Windows handler, not a program)" : command,
                    Target = command == "" ? null : CommandLine.Target(command),
                    Arguments = arguments,
                    WorkDir = workDir,
                    Trigger = string.Join(" and ", triggers.Distinct()),
                    RunAs = runAs + (highest ? " (with highest privileges)" : ""),
                    State = enabled ? ItemState.Enabled : ItemState.Disabled,
                    NeedsAdmin = true,
                    ReadOnly = windows,
                    Microsoft = windows,
                    CanDelay = command != "" && mine && !highest && triggers.All(t => t == "At sign-in"),
                });
            }
            catch (Exception ex) { Log.Write("Task skipped: " + ex.Message); }
        }
        // Subfolders are walked after the folder's own tasks, depth first, with the same user and
        // SID.
        foreach (object sub in (IEnumerable)folder.GetFolders(0))
            TaskFolder(sub, items, me, sid);
    }

    void Services(List<StartupItem> items)
    {
        // The known ids let ReadService keep disabled services that were seen earlier while
        // dropping other disabled ones.
        var known = db.KnownServiceIds();
        // Throwing here lets the Scan guard mark the whole service source as failed.
        using var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services")
            ?? throw new InvalidOperationException(@"the services key cannot be opened");
        foreach (var name in services.GetSubKeyNames())
        {
            // One unreadable service is logged and skipped without stopping the loop.
            try
            {
                using var key = services.OpenSubKey(name);
                if (key != null && ReadService(name, key, known) is { } item)
                    items.Add(item);
            }
            catch (Exception ex) { Log.Write($"Service {name} skipped: {ex.Message}"); }
        }
    }

    // With a list of known ids, only automatic services and those disabled that the list knows are read.
    static StartupItem? ReadService(string name, RegistryKey key, HashSet<string>? known)
    {
        // Both values must be DWORDs; a key missing either one is not treated as a service.
        if (key.GetValue("Start") is not int start || key.GetValue("Type") is not int type) return null;
        var id = $"{Src.Service}|{name}";
        // Example with a list: start 2 is always kept, start 3 is dropped, start 4 is kept only
        // when its id is in the list.
        if (known != null && start != 2 && (start != 4 || !known.Contains(id))) return null;
        // Any of the low four type bits makes the entry a driver; drivers skip the process and
        // template test below.
        var driver = (type & 15) != 0;
        // neither a driver nor a service process, or a per-user service template
        if (!driver && ((type & 48) == 0 || (type & 192) == 64)) return null;
        // Read without expansion, then kernel-style prefixes are rewritten. Example:
        // "\SystemRoot\System32\x.sys" becomes "%SystemRoot%\System32\x.sys", and "\??\C:\x.sys"
        // becomes "C:\x.sys".
        var command = key.GetValue("ImagePath", "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
        if (command.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) command = @"%SystemRoot%\" + command[12..];
        else if (command.StartsWith(@"\??\")) command = command[4..];
        else if (command.StartsWith(@"system32\", StringComparison.OrdinalIgnoreCase)) command = @"%SystemRoot%\" + command;
        var target = command == "" ? null : CommandLine.Target(command);
        var shared = false;
        // For a shared host the target becomes the expanded service DLL, but SharedHost is set
        // even when no DLL is found.
        if (target != null && Path.GetFileName(target).Equals("svchost.exe", StringComparison.OrdinalIgnoreCase))
        {
            // a shared host: the service itself is the DLL it loads
            var dll = key.GetValue("ServiceDll") as string ?? "";
            try
            {
                using var parameters = key.OpenSubKey("Parameters");
                // The Parameters value overrides one on the key itself; if the subkey is absent or
                // lacks it, the outer value is kept.
                dll = parameters?.GetValue("ServiceDll") as string ?? dll;
            }
            catch (System.Security.SecurityException) { }
            if (dll != "") target = Environment.ExpandEnvironmentVariables(dll);
            shared = true;
        }
        // An empty resolved display name falls back to the service key name.
        var display = Native.Indirect(key.GetValue("DisplayName") as string ?? "");
        var delayed = key.GetValue("DelayedAutostart") is int delayValue && delayValue != 0;
        if ((type & 128) != 0)
        {
            // a per-user instance takes delayed start from its template
            var underscore = name.LastIndexOf('_');
            // Example: instance "Svc_abc" looks up "Svc"; a name with no underscore, or one only
            // at position 0, keeps its own flag.
            if (underscore > 0)
            {
                using var template = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name[..underscore]);
                delayed = delayed || template?.GetValue("DelayedAutostart") is int templateValue && templateValue != 0;
            }
        }
        // Lower-cased once so the driver-folder tests below match regardless of case.
        var lowerTarget = (target ?? "").ToLowerInvariant();
        // State is Disabled for start 4, else Delayed when delayed start is set, else Enabled;
        // only automatic, non-delayed services can be delayed.
        return new StartupItem
        {
            Id = id,
            Source = Src.Service,
            SourceLabel = driver ? "Driver service" : "Windows service",
            Name = display == "" ? name : display,
            Command = command,
            Location = @"HKLM\SYSTEM\CurrentControlSet\Services\" + name,
            Target = target,
            ServiceName = name,
            ServiceStart = start,
            ServiceDelayed = delayed,
            SharedHost = shared,
            RunAs = key.GetValue("ObjectName") as string ?? "",
            State = start == 4 ? ItemState.Disabled : delayed ? ItemState.Delayed : ItemState.Enabled,
            NeedsAdmin = true,
            CanDelay = start == 2 && !delayed,
            Driver = driver || lowerTarget.Contains(@"\driverstore\") || lowerTarget.Contains(@"\system32\drivers\"),
        };
    }

    /// <summary>
    /// Short names use word boundaries so they are not matched inside longer words; "anti-?virus"
    /// accepts the name with or without the hyphen.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex SecurityWords = new System.Text.RegularExpressions.Regex(
        "defender|anti-?virus|anti-?malware|malwarebytes|kaspersky|bitdefender|\\beset\\b|norton|mcafee|avast|\\bavg\\b|sophos|crowdstrike|sentinelone|trend micro|f-secure|webroot|quick heal|\\bk7|avira|panda security|comodo|zonealarm|firewall|securityhealth|windows security|endpoint protection|symantec",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    // Store apps: each package family under SystemAppData holds a State per startup task; the installed
    // package supplies the folder and the display name. Families with no installed package are left out.
    void StoreApps(List<StartupItem> items)
    {
        using var families = Registry.CurrentUser.OpenSubKey(AppData);
        // A missing key is not a failure: the section is simply empty.
        if (families == null) return;
        // A missing package list leaves installed empty, so no family finds a match and every
        // Store entry is skipped.
        using var packages = Registry.ClassesRoot.OpenSubKey(Packages);
        var installed = packages?.GetSubKeyNames() ?? [];
        foreach (var family in families.GetSubKeyNames())
        {
            using var users = families.OpenSubKey(family);
            if (users == null) continue;
            foreach (var user in users.GetSubKeyNames())
            {
                using var key = users.OpenSubKey(user);
                // Only subkeys with a DWORD State become items.
                if (key?.GetValue("State") is not int state) continue;
                // Example: family "App_xyz" gives name "App" and publisher "xyz", matching an
                // installed package starting "App_" and ending "_xyz"; the first match wins.
                var underscore = family.LastIndexOf('_');
                var name = underscore > 0 ? family[..underscore] : family;
                var publisherId = underscore > 0 ? family[(underscore + 1)..] : "";
                var displayed = name;
                var folder = "";
                var match = installed.FirstOrDefault(f =>
                    f.StartsWith(name + "_", StringComparison.OrdinalIgnoreCase)
                    && f.EndsWith("_" + publisherId, StringComparison.OrdinalIgnoreCase));
                // A non-null match comes from packages, which is why packages can be opened below
                // without a null check.
                if (match == null) continue;
                using (var package = packages!.OpenSubKey(match))
                {
                    folder = package?.GetValue("PackageRootFolder") as string ?? "";
                    // The display name may be an indirect string that has to be resolved first.
                    var shown = package?.GetValue("DisplayName") as string ?? "";
                    if (shown.StartsWith('@')) shown = Native.Indirect(shown);
                    if (shown != "") displayed = shown;
                }
                // States 2 and 4 show as enabled and 3 and 4 as read-only. Example: 4 is enabled
                // but fixed, 3 is disabled and fixed, 1 is disabled and editable. An empty folder
                // still counts as existing.
                items.Add(new StartupItem
                {
                    Id = $"{Src.Store}|{family}|{user}",
                    Source = Src.Store,
                    SourceLabel = "Store app",
                    Name = displayed,
                    Command = family + " (" + user + ")",
                    Location = $@"HKCU\{AppData}\{family}\{user}",
                    Hive = "HKCU",
                    Key = $@"{AppData}\{family}\{user}",
                    ValueName = "State",
                    Target = folder == "" ? null : folder,
                    Exists = folder == "" || Directory.Exists(folder),
                    Sign = SignState.Package,
                    Publisher = family.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase) ? "Microsoft Corporation" : "",
                    State = state is 2 or 4 ? ItemState.Enabled : ItemState.Disabled,
                    ReadOnly = state is 3 or 4,
                });
            }
        }
    }
}
