/*
 * Turns Unix-second timestamps, second counts, CPU milliseconds and byte counts into short display
 * text. Now and Local convert between Unix seconds and the clock, and When, Span, Cpu and Size
 * build the strings.
 */
using System;

namespace Kickoff.Core
{
    /// <summary>Times, spans and sizes as a person reads them.</summary>
    public static class Fmt
    {
        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public static DateTime Local(long ts) => DateTimeOffset.FromUnixTimeSeconds(ts).LocalDateTime;

        /// <summary>Reads in a sentence: 'since 4 Dec 2026 at 09:12'.</summary>
        public static string When(long ts) => Local(ts).ToString("d MMM yyyy 'at' HH:mm");

        /// <summary>
        /// Negative input shows as 0 s. For example, 90 gives '1 min 30 s' and 120 gives '2 min'.
        /// </summary>
        public static string Span(long seconds)
        {
            seconds = Math.Max(0, seconds);
            if (seconds < 60) return $"{seconds} s";
            return seconds % 60 == 0 ? $"{seconds / 60} min" : $"{seconds / 60} min {seconds % 60} s";
        }

        public static string Cpu(double ms) => ms < 1000 ? $"{ms:0} ms" : $"{ms / 1000:0.0} s";

        /// <summary>
        /// Steps by 1024, with one decimal from megabytes up: 2048 shows as '2 KB' and 1572864 as
        /// '1.5 MB'.
        /// </summary>
        public static string Size(double bytes) =>
            bytes < 1024 ? $"{bytes:0} B"
            : bytes < 1024 * 1024 ? $"{bytes / 1024:0} KB"
            : bytes < 1024d * 1024 * 1024 ? $"{bytes / 1048576:0.0} MB"
            : $"{bytes / 1073741824:0.0} GB";
    }
}
