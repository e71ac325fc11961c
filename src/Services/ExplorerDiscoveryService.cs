using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using TeldaDor.Companion.Models;

namespace TeldaDor.Companion.Services;

/// <summary>
/// Finds Explorer among the running processes, the remembered install and the standard install.
/// </summary>
public sealed class ExplorerDiscoveryService
{
    private readonly ExplorerIdentityValidator _identityValidator;

    public ExplorerDiscoveryService(ExplorerIdentityValidator identityValidator)
    {
        _identityValidator = identityValidator;
    }

    /// <summary>
    /// Invalid candidates are kept with their identity, so the main window can show why.
    /// </summary>
    public ExplorerDiscoverySnapshot Discover(string? rememberedPath)
    {
        // Processes with a main window come first, then by PID, so the choice is repeatable.
        var runningCandidates = ReadRunningProcesses()
            .OrderByDescending(process => process.HasMainWindow)
            .ThenBy(process => process.ProcessId)
            .Select(process => new ExplorerDiscoveryCandidate(
                process.ExecutablePath,
                ExplorerDiscoverySource.RunningProcess,
                _identityValidator.Validate(process.ExecutablePath),
                process.ProcessId))
            .ToArray();

        var installedCandidates = new List<ExplorerDiscoveryCandidate>();
        var standardPath = AppSettings.DefaultExplorerPath;
        // The remembered path defaults to the standard one, which is listed once, as standard.
        if (!string.IsNullOrWhiteSpace(rememberedPath) && File.Exists(rememberedPath) &&
            !string.Equals(Path.GetFullPath(rememberedPath), Path.GetFullPath(standardPath), StringComparison.OrdinalIgnoreCase))
        {
            installedCandidates.Add(new ExplorerDiscoveryCandidate(
                rememberedPath,
                ExplorerDiscoverySource.RememberedInstallation,
                _identityValidator.Validate(rememberedPath)));
        }

        if (File.Exists(standardPath))
        {
            installedCandidates.Add(new ExplorerDiscoveryCandidate(
                standardPath,
                ExplorerDiscoverySource.StandardInstallation,
                _identityValidator.Validate(standardPath)));
        }

        return new ExplorerDiscoverySnapshot(runningCandidates, installedCandidates);
    }

    /// <summary>
    /// Runs every second outside any try, so a process that cannot be read is skipped and every
    /// Process is disposed.
    /// </summary>
    private static List<ExplorerProcessSnapshot> ReadRunningProcesses()
    {
        var snapshots = new List<ExplorerProcessSnapshot>();
        foreach (var process in Process.GetProcessesByName("TeldaDor"))
        {
            using (process)
            {
                try
                {
                    var executablePath = process.MainModule?.FileName;
                    if (!string.IsNullOrWhiteSpace(executablePath))
                    {
                        snapshots.Add(new ExplorerProcessSnapshot(process.Id, executablePath, process.MainWindowHandle != IntPtr.Zero));
                    }
                }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException)
                {
                }
            }
        }

        return snapshots;
    }
}
