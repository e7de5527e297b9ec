/*
 * Reads and changes start-up settings in the registry, Task Scheduler, services, files and the
 * app's own delay store, recording on each Op what was there before. Apply dispatches on Op.Kind.
 * A forward call first saves the current state into the Op's Before or Saved fields, and a reverse
 * call writes those fields back, so a reverse needs an Op that was already applied forward.
 * Refusal limits what the helper may run, and Describe, ValueText and StartText turn an Op into
 * readable text.
 */
using System.IO;
using Microsoft.Win32;

namespace Kickoff.Core;

/// <summary>
/// Applies a step, and can put it back.
///
/// This class writes or deletes a registry value, enables, disables or removes a task, sets a service's
/// start type, deletes a file, and sets a delay. Putting a step back restores what was saved when the
/// step was applied.
/// </summary>
public static class Ops
{
    /// <summary>
    /// Any hive string other than "HKLM", including a misspelled one, resolves to the current
    /// user's hive.
    /// </summary>
    static RegistryKey HiveOf(string hive) =>
        hive == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;

    /// <summary>
    /// Returns null when the key or value is missing. Environment names stay unexpanded, so an
    /// ExpandString keeps its %VAR% form. Binary data becomes hex (bytes 01 AB give "01AB"), a
    /// multi-string is joined with newlines, and numbers use invariant culture.
    /// </summary>
    public static RegVal ReadReg(string hive, string key, string name)
    {
        using RegistryKey k = HiveOf(hive).OpenSubKey(key);
        if (k?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not { } v)
            return null;

        RegistryValueKind kind = k.GetValueKind(name);
        return new RegVal
        {
            Kind = kind.ToString(),
            Data = v is byte[] b ? Convert.ToHexString(b)
                 : v is string[] m ? string.Join('\n', m)
                 : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? ""
        };
    }

    static void WriteReg(string hive, string key, string name, RegVal value)
    {
        // A null value means the value should not exist. DeleteValue with false does not fail when
        // it is already absent.
        if (value is null)
        {
            using RegistryKey k = HiveOf(hive).OpenSubKey(key, true);
            k?.DeleteValue(name, false);
            // we created this key; remove what is left of it
            if (k is not null && key.EndsWith("\\" + Scanner.ParkedKey) && k.ValueCount == 0 && k.SubKeyCount == 0)
            {
                // The handle is closed before deleting the key. The key is only removed when it is
                // the parked subkey and has no values or subkeys left.
                k.Dispose();
                HiveOf(hive).DeleteSubKey(key, false);
            }
            return;
        }

        // Reverses ReadReg's text forms. A DWord is parsed as long and then cast to int, so both
        // "-1" and "4294967295" become the same 32 bits, 0xFFFFFFFF.
        RegistryValueKind kind = Enum.Parse<RegistryValueKind>(value.Kind);
        object data = kind switch
        {
            RegistryValueKind.Binary => Convert.FromHexString(value.Data),
            RegistryValueKind.DWord => (int)long.Parse(value.Data),
            RegistryValueKind.QWord => long.Parse(value.Data),
            RegistryValueKind.MultiString => value.Data.Split('\n'),
            _ => value.Data
        };
        RegistryKey w = HiveOf(hive).CreateSubKey(key, true);     // creates the key if needed
        try { w.SetValue(name, data, kind); }
        finally { w?.Dispose(); }
    }

    /// <summary>Applies a step, or with <paramref name="reverse"/> puts it back.</summary>
    public static void Apply(Op op, bool reverse, Db db)
    {
        // Each forward branch overwrites the saved fields with the current state before changing
        // anything, so a second forward apply replaces what the first one saved.
        switch (op.Kind)
        {
            case "reg":
                if (!reverse)
                    op.Before = ReadReg(op.Hive, op.Key, op.Name);
                WriteReg(op.Hive, op.Key, op.Name, reverse ? op.Before : op.After);
                break;

            case "task":
                if (!reverse)
                    op.BeforeOn = TaskScheduler.GetEnabled(op.Path);
                TaskScheduler.SetEnabled(op.Path, reverse ? op.BeforeOn : op.AfterOn);
                break;

            case "taskdel":
                // The task's XML definition is kept so that a reverse call can register it again
                // under the same path.
                if (!reverse) op.Saved = TaskScheduler.GetXml(op.Path);
                if (reverse) TaskScheduler.Register(op.Path, op.Saved);
                else TaskScheduler.Delete(op.Path);
                break;

            case "svc":
                // Read the service's current start type first; stop if the service no longer exists.
                if (!reverse)
                    using (RegistryKey sv = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + op.Path))
                    {
                        if (sv is null)
                            throw new InvalidOperationException($"The service {op.Path} no longer exists.");
                        // If Start is missing or is not an int, Automatic (2) is recorded. Any
                        // nonzero DelayedAutostart counts as delayed.
                        op.BeforeStart = sv.GetValue("Start") is int i ? i : 2;
                        op.BeforeDelayed = sv.GetValue("DelayedAutostart") is int d && d != 0;
                    }
                // A reverse call does not check that the service exists and simply writes back the
                // saved start type.
                Native.SetServiceStart(op.Path, reverse ? op.BeforeStart : op.AfterStart, reverse ? op.BeforeDelayed : op.AfterDelayed);
                break;

            case "file":
                if (!reverse)
                {
                    // The whole file is held in memory as base64 in op.Saved. It is deleted only
                    // after that read succeeds.
                    op.Saved = Convert.ToBase64String(File.ReadAllBytes(op.Path));
                    File.Delete(op.Path);
                }
                else File.WriteAllBytes(op.Path, Convert.FromBase64String(op.Saved));
                break;

            case "delay":
                // With a null db every delay step throws, and Refusal also rejects delay steps by
                // falling to its default branch.
                if (db is null) throw new InvalidOperationException("A delay can only be set by the app itself.");
                if (!reverse) op.BeforeDelay = db.GetDelay(op.Path);
                db.SetDelay(op.Path, reverse ? op.BeforeDelay : op.AfterDelay);
                break;

            default:
                throw new InvalidOperationException($"Unknown step \"{op.Kind}\".");
        }
    }

    /// <summary>
    /// Run and RunOnce under both the 64-bit view and the WOW6432Node (32-bit) view.
    /// </summary>
    static readonly string[] MachineKeys =
    {
        @"Software\Microsoft\Windows\CurrentVersion\Run",
        @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
        @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
        @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce"
    };

    /// <summary>
    /// Checks whether the helper may carry out a step. Returns the reason it is refused, or null.
    ///
    /// Allowed are: a value under a machine start-up key, its disabled-entries subkey or Explorer's
    /// StartupApproved keys; a task outside Windows' own folder; a service that is not protected, with
    /// an allowed start type; and a file in the all-users Startup folder.
    /// </summary>
    public static string Refusal(Op op) => op.Kind switch
    {
        "reg"
            => (MachineKeys.Any(k => op.Key.Equals(k, StringComparison.OrdinalIgnoreCase)
                                  || op.Key.Equals(k + @"\" + Scanner.ParkedKey, StringComparison.OrdinalIgnoreCase))
                || new[] { "Run", "Run32", "StartupFolder" }.Any(a => op.Key.Equals(Scanner.ApprovedRoot + @"\" + a, StringComparison.OrdinalIgnoreCase)))
               && op.Hive == "HKLM"
                    ? null
                    : "that registry key is not a start-up location",
        "task" or "taskdel"
            => !op.Path.StartsWith('\\') || op.Path.StartsWith(@"\Microsoft\Windows\", StringComparison.OrdinalIgnoreCase)
                    ? "Windows' own tasks are not changed"
                    : null,
        "svc"
            => op.AfterStart is not (2 or 3 or 4) || op.BeforeStart is not (0 or 2 or 3 or 4)
                ? "that start type is not allowed"
                : Scanner.ServiceProtected(op.Path)
                    ? "Windows and driver services are not changed"
                    : null,
        "file"
            => Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup) is { Length: > 0 } common
               && string.Equals(Path.GetDirectoryName(Path.GetFullPath(op.Path)), common, StringComparison.OrdinalIgnoreCase)
                    ? null
                    : "that file is not in the all-users Startup folder",
        _ => "that step cannot be done by the helper"
    };

    /// <summary>
    /// For a file, the size is estimated as three quarters of the base64 length. For example, 8
    /// characters give 6 bytes, although padding can make a 4-byte file show as 6.
    /// </summary>
    public static string Describe(Op op) => op.Kind switch
    {
        "reg"  => $@"{op.Hive}\{op.Key} → {op.Name}: was {ValueText(op.Before)}, set to {ValueText(op.After)}",
        "task" => $"Task {op.Path}: was {(op.BeforeOn ? "enabled" : "disabled")}, set to {(op.AfterOn ? "enabled" : "disabled")}",
        "taskdel" => $"Task {op.Path}: removed; its full definition is kept here ({op.Saved.Length:N0} characters)",
        "svc"  => $"Service {op.Path}: was {StartText(op.BeforeStart, op.BeforeDelayed)}, set to {StartText(op.AfterStart, op.AfterDelayed)}",
        "file" => $"File {op.Path}: removed; a copy is kept here ({op.Saved.Length * 3 / 4:N0} bytes)",
        "delay" => op.AfterDelay is { } d ? $"Kickoff starts it {d.Seconds} s after sign-in" : "Kickoff no longer starts it after a delay",
        _        => op.Kind
    };

    /// <summary>
    /// Binary hex is shown in byte pairs, so "01AB" becomes "01 AB". Other kinds are quoted, and
    /// null becomes "(no value)".
    /// </summary>
    internal static string ValueText(RegVal v) =>
        v is null ? "(no value)" : v.Kind == "Binary" ? string.Join(' ', Enumerable.Range(0, v.Data.Length / 2).Select(i => v.Data.Substring(i * 2, 2))) : $"\"{v.Data}\"";

    /// <summary>
    /// Start codes other than 2, 3 and 4 are shown as plain numbers, so 0 gives "0".
    /// </summary>
    internal static string StartText(int start, bool delayed) => start switch { 2 => delayed ? "Automatic (delayed start)" : "Automatic", 3 => "Manual", 4 => "Disabled", _ => start.ToString() };
}
