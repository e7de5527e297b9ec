// A stand-in for the licensing client Mint.Client, which no registry serves. There is no licence
// or update server behind it: it keeps the trial for real in the data folder, and every call that
// would reach the server is refused. It never reports a licence.
using System.Globalization;

namespace Mint.Client;

public sealed class MintOptions
{
    public string ServerUrl { get; set; } = "";
    public string Product { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public DateOnly ReleasedOn { get; set; }
    public string LicencePublicKey { get; set; } = "";
    public string ReleasePublicKey { get; set; } = "";
    public int TrialDays { get; set; }
    public string DataDirectory { get; set; } = "";
}

public enum LicenceState { Trial, TrialExpired, Licensed, Revoked, NeedsCheck, VersionNotCovered }

public enum CheckOutcome { Confirmed, Unreachable, Rejected }

public sealed class LicenceInfo
{
    public DateOnly UpdatesUntil { get; init; }
    public DateTimeOffset? OfflineUntil { get; init; }
}

public sealed class LicenceStatus(LicenceState state, string message)
{
    public LicenceState State { get; } = state;
    public string Message { get; } = message;
    public int TrialDaysLeft { get; init; }
    public bool CanRun { get; init; }
    public LicenceInfo? Licence { get; init; }
    public bool LicenceFileRejected { get; init; }
}

public sealed record ActivationResult(bool Success, string Message, LicenceStatus Status);
public sealed record RefreshResult(CheckOutcome Outcome, LicenceStatus Status);

public sealed class UpdateInfo
{
    public string Version { get; init; } = "";
    public long Size { get; init; }
    public string Notes { get; init; } = "";
}

public sealed record UpdateCheck(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

public sealed class MintUnreachableException(string message) : Exception(message);
public sealed class UpdateVerificationException(string message) : Exception(message);

public sealed class MintClient(MintOptions options)
{
    string TrialFile => Path.Combine(options.DataDirectory, "trial");

    /// <summary>The trial: its first day is recorded on the first call and counted from afterwards.</summary>
    public LicenceStatus GetStatus()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        if (!File.Exists(TrialFile))
        {
            Directory.CreateDirectory(options.DataDirectory);
            File.WriteAllText(TrialFile, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        var began = DateOnly.ParseExact(File.ReadAllText(TrialFile).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var left = Math.Min(options.TrialDays, options.TrialDays - (today.DayNumber - began.DayNumber));
        return left > 0
            ? new LicenceStatus(LicenceState.Trial, $"No licence is active on this PC. The trial has {left} day{(left == 1 ? "" : "s")} left.")
                { TrialDaysLeft = left, CanRun = true }
            : new LicenceStatus(LicenceState.TrialExpired, "The trial has ended. Enter a licence key to carry on.");
    }

    public Task<ActivationResult> ActivateAsync(string key) =>
        Task.FromResult(new ActivationResult(false, "That licence key was not accepted.", GetStatus()));

    public Task<RefreshResult> RefreshAsync(bool force = false) =>
        Task.FromResult(new RefreshResult(CheckOutcome.Rejected, GetStatus()));

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() =>
        throw new MintUnreachableException("There is no update server.");

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) =>
        throw new MintUnreachableException("There is no update server.");

    public void LaunchInstaller(string path, UpdateInfo update, string arguments) =>
        throw new UpdateVerificationException("The installer could not be verified, so it was not started.");
}
