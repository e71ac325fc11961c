namespace TeldaDor.Companion.Models;

/// <summary>
/// Minimal process data needed to discover, validate, and track an adopted Explorer.
/// </summary>
public sealed record ExplorerProcessSnapshot(int ProcessId, string ExecutablePath, bool HasMainWindow);

/// <summary>
/// A specific TeldaDor executable seen either in a running process or an install path.
/// </summary>
public sealed record ExplorerDiscoveryCandidate(
    string ExecutablePath,
    ExplorerDiscoverySource Source,
    ExplorerIdentityResult Identity,
    int? ProcessId = null)
{
    /// <summary>
    /// This follows only Source, not whether ProcessId is set.
    /// </summary>
    public bool IsRunning => Source == ExplorerDiscoverySource.RunningProcess;
}

/// <summary>
/// The order within each list decides the preferred candidate. Running candidates come before
/// installed ones, and the result is null when both lists are empty.
/// </summary>
public sealed record ExplorerDiscoverySnapshot(
    IReadOnlyList<ExplorerDiscoveryCandidate> RunningCandidates,
    IReadOnlyList<ExplorerDiscoveryCandidate> InstalledCandidates)
{
    /// <summary>
    /// This is a shared instance whose empty arrays make PreferredCandidate null.
    /// </summary>
    public static ExplorerDiscoverySnapshot Empty { get; } = new(
        Array.Empty<ExplorerDiscoveryCandidate>(),
        Array.Empty<ExplorerDiscoveryCandidate>());

    /// <summary>
    /// Running Explorer wins over an installed executable when both are available.
    /// </summary>
    public ExplorerDiscoveryCandidate? PreferredCandidate => RunningCandidates.FirstOrDefault()
        ?? InstalledCandidates.FirstOrDefault();
}

/// <summary>
/// Result of checking that an executable identifies as TeldaDor.
/// </summary>
public sealed record ExplorerIdentityResult(
    bool IsValid,
    string Message,
    string? Version = null,
    string? SignerSubject = null,
    string? ProductName = null,
    string? InternalName = null);

/// <summary>
/// Where a discovery candidate was found.
/// </summary>
public enum ExplorerDiscoverySource
{
    RunningProcess,
    RememberedInstallation,
    StandardInstallation
}
