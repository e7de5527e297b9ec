/*
 * Wraps the Windows Task Scheduler COM service through late-bound dynamic calls. Every operation
 * opens a fresh connection with Connect and keeps no state between calls. Reads and toggles find
 * the task by its full path from the root folder. Delete and Register first split the path into a
 * folder and a task name.
 */
namespace Kickoff.Core;

/// <summary>
/// Windows Task Scheduler facade via COM (late-bound to avoid build-time typelib questions).
/// </summary>
public static class TaskScheduler
{
    public static object Connect()
    {
        var type = Type.GetTypeFromProgID("Schedule.Service") ?? throw new InvalidOperationException("Task Scheduler is not available");
        dynamic svc = Activator.CreateInstance(type)!;
        // With no arguments, the service connects to the local machine as the current user.
        svc.Connect();
        return svc;
    }

    static (string folder, string name) Split(string path)
    {
        var i = path.LastIndexOf('\\');
        // For example, "\A\B" gives ("\A", "B"), while "\B" or "B" gives ("\", "B").
        var folder = i <= 0 ? "\\" : path[..i];
        var name = path[(i + 1)..];
        return (folder, name);
    }

    public static bool GetEnabled(string path)
    {
        dynamic svc = Connect();
        // The full path is resolved from the root folder, so any subfolders can be reached.
        dynamic t = svc.GetFolder("\\").GetTask(path);
        return (bool)t.Enabled;
    }

    public static void SetEnabled(string path, bool on)
    {
        dynamic svc = Connect();
        dynamic t = svc.GetFolder("\\").GetTask(path);
        t.Enabled = on;
    }

    public static string GetXml(string path)
    {
        dynamic svc = Connect();
        dynamic t = svc.GetFolder("\\").GetTask(path);
        return (string)t.Xml;
    }

    public static bool Exists(string path)
    {
        // Any exception, including a failed connection, is reported as false.
        try
        {
            dynamic svc = Connect();
            svc.GetFolder("\\").GetTask(path);
            return true;
        }
        catch { return false; }
    }

    public static void Delete(string path)
    {
        var (folder, name) = Split(path);
        dynamic svc = Connect();
        dynamic f = svc.GetFolder(folder);
        f.DeleteTask(name, 0);
    }

    /// register (create or update) a task from its XML definition
    public static void Register(string path, string xml)
    {
        var (folder, name) = Split(path);
        dynamic svc = Connect();
        dynamic f = svc.GetFolder(folder);
        // 6 = TASK_CREATE_OR_UPDATE
        f.RegisterTask(name, xml, 6, null, null, 0, null);
    }
}
