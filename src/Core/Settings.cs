/*
 * Holds user preferences with their defaults: theme, default delay in seconds, measuring length in
 * minutes, and alerts.
 */
namespace Kickoff.Core
{
    /// <summary>User preferences.</summary>
    public sealed class Settings
    {
        public string Theme { get; set; } = "system";   // system | light | dark
        public int DefaultDelay { get; set; } = 60;     // seconds
        public int MeasureMinutes { get; set; } = 5;
        public bool Alerts { get; set; } = true;
    }
}
