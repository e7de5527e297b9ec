using System;
using System.IO;
using System.Linq;

namespace Kickoff.Core
{
    /// <summary>Which program a command line starts, read the way Windows reads it.</summary>
    public static class CommandLine
    {
        public static string? Target(string command) => Split(command).file;

        /// <summary>The program and the rest of the line; file is null for an empty line.</summary>
        public static (string? file, string args) Split(string command)
        {
            var line = Environment.ExpandEnvironmentVariables(command ?? "").Trim();
            if (line == "") return (null, "");
            if (line[0] == '"')
            {
                var end = line.IndexOf('"', 1);
                var quoted = end < 0 ? line[1..] : line[1..end];
                return (Find(quoted) ?? quoted, end < 0 ? "" : line[(end + 1)..].Trim());
            }
            // Unquoted, a path may hold spaces: the shortest run of words that names a file wins,
            // as CreateProcess tries "C:\Program" before "C:\Program Files\App\app.exe".
            var words = line.Split(' ');
            for (var n = 1; n <= words.Length; n++)
                if (Find(string.Join(' ', words[..n])) is { } found)
                    return (found, string.Join(' ', words[n..]).Trim());
            return (words[0], string.Join(' ', words[1..]).Trim());
        }

        // The file itself, or with ".exe" where no extension is given; a bare name is looked for
        // where Windows would find it.
        static string? Find(string name)
        {
            if (name == "") return null;
            var names = Path.HasExtension(name) ? new[] { name } : new[] { name, name + ".exe" };
            if (name.IndexOfAny(new[] { '\\', '/' }) >= 0 || Path.IsPathRooted(name))
                return names.FirstOrDefault(File.Exists);
            var folders = new[] { Environment.SystemDirectory, Environment.GetFolderPath(Environment.SpecialFolder.Windows) }
                .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                .Where(f => f.Trim() != "");
            foreach (var folder in folders)
                foreach (var n in names)
                {
                    var path = Path.Combine(folder.Trim(), n);
                    if (File.Exists(path)) return path;
                }
            return null;
        }
    }
}
