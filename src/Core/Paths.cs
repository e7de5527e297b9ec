using System;
using System.IO;

namespace Kickoff.Core
{
    /// <summary>Where Kickoff keeps its data. KICKOFF_DATA points a test or a second copy elsewhere.</summary>
    public static class Paths
    {
        // Read when asked, so that each test can point it at its own folder.
        public static string? Override => Environment.GetEnvironmentVariable("KICKOFF_DATA") is { Length: > 0 } dir ? dir : null;

        public static string DataDir => Override
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Kickoff");

        public static string DbFile => Path.Combine(DataDir, "kickoff.db");
        public static string LicenceDir => Path.Combine(DataDir, "licence");
        public static string LogFile => Path.Combine(DataDir, "kickoff.log");

        public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);
    }

    /// <summary>The log that the pages point to when something went wrong.</summary>
    public static class Log
    {
        static readonly object Gate = new();

        public static void Write(string text)
        {
            try
            {
                lock (Gate)
                {
                    Paths.EnsureDataDir();
                    File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}{Environment.NewLine}");
                }
            }
            catch { }   // logging must never be the thing that fails
        }
    }
}
