using System.Threading;
using System.Threading.Tasks;
using BelveLix.Models;

namespace BelveLix.Services.Abstractions;

/// <summary>Ergebnis eines ausgeführten msiexec-Laufs.</summary>
public enum InstallOutcome
{
    /// <summary>
    /// Busy and Interrupted are kept apart from Failed, so a busy installer or a pending reboot
    /// need not count as a failed attempt.
    /// </summary>
    Success,
    /// <summary>Exit 1618: anderer Installer beschäftigt — still im nächsten Zyklus erneut versuchen.</summary>
    Busy,
    /// <summary>Exit 1641/3010: Reboot nötig.</summary>
    Interrupted,
    /// <summary>
    /// Failed is the only outcome that is not a known busy or reboot state; ExitCode keeps the raw
    /// msiexec code.
    /// </summary>
    Failed
}

/// <summary>Ausgang eines Installer-Laufs samt msiexec-Exit-Code und Detailtext.</summary>
public sealed record InstallResult(InstallOutcome Outcome, int ExitCode, string Detail = "");

/// <summary>Führt msiexec für Installation, Reparatur und Rückfall aus.</summary>
public interface IInstallLauncher
{
    /// <summary>Neuinstallation oder Upgrade (einheitlich MsiExec /i).</summary>
    Task<InstallResult> RunAsync(string msiPath, System.Version version, CancellationToken ct);
    /// <summary>Repariert die Installation mit derselben Release-MSI.</summary>
    Task<InstallResult> RepairAsync(string msiPath, System.Version version, CancellationToken ct);
    /// <summary>Installiert bzw. repariert nur denselben bekannten ist-Stand erneut, wenn dessen Original-MSI noch lokal liegt.</summary>
    Task<InstallResult> RollBackAsync(string knownGoodMsiPath, System.Version version, CancellationToken ct);
}
