using System.Diagnostics;
using BelveLix.Services.Abstractions;

namespace BelveLix.Services;

/// <summary>
/// Führt <c>msiexec</c> im Dienstkontext aus.
/// </summary>
public sealed class InstallLauncher : IInstallLauncher
{
    // Rückgabecodes des Windows Installers.
    private const int ErrorSuccess = 0;
    private const int ErrorSuccessRebootInitiated = 1641;
    private const int ErrorSuccessRebootRequired = 3010;
    private const int ErrorInstallAlreadyRunning = 1618;
    private const int ErrorInstallServiceFailure = 1601;

    private readonly IStagingStore _staging;
    private readonly IUpdaterLog _log;

    public InstallLauncher(IStagingStore staging, IUpdaterLog log)
    {
        _staging = staging;
        _log = log;
    }

    /// <summary>
    /// ArgumentList quotes each entry, so MSI paths with spaces are passed intact.
    /// </summary>
    public Task<InstallResult> RunAsync(string msiPath, Version version, CancellationToken ct)
    {
        var arguments = new[] { "/i", msiPath };
        return ExecuteAsync(arguments, version, "install", ct);
    }

    public Task<InstallResult> RepairAsync(string msiPath, Version version, CancellationToken ct)
    {
        // REINSTALL erzwingt den Inhaltsabgleich auch bei unveränderter Produktversion (Reparaturpfad).
        var arguments = new[] { "/i", msiPath, "REINSTALL=ALL", "REINSTALLMODE=vomus" };
        return ExecuteAsync(arguments, version, "repair", ct);
    }

    /// <summary>
    /// Rückweg auf eine als funktionsfähig bekannte Version in einer einzigen Transaktion; das Herabsetzen
    /// der Version wird dabei ausdrücklich zugelassen.
    /// </summary>
    public Task<InstallResult> RollBackAsync(string knownGoodMsiPath, Version version, CancellationToken ct)
    {
        _log.Info($"Rückweg auf Version {version} als einzelne Transaktion.");
        var arguments = new[] { "/i", knownGoodMsiPath, "RCALLOWDOWNGRADE=1", "REINSTALLMODE=amus" };
        return ExecuteAsync(arguments, version, "rollback", ct);
    }

    private async Task<InstallResult> ExecuteAsync(
        IReadOnlyList<string> leadingArguments,
        Version version,
        string tag,
        CancellationToken ct)
    {
        // The log name is tag plus version, e.g. "repair-2.4.0.log" in the staging directory.
        // Re-running the same action overwrites it.
        var msiLog = Path.Combine(_staging.StagingDir, $"{tag}-{version}.log");

        var startInfo = new ProcessStartInfo("msiexec.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in leadingArguments)
            startInfo.ArgumentList.Add(argument);
        // Silent mode, no restart and REBOOT=ReallySuppress always follow the action arguments, so
        // no path can reboot a classroom machine.
        startInfo.ArgumentList.Add("/qn");
        startInfo.ArgumentList.Add("/norestart");
        startInfo.ArgumentList.Add("REBOOT=ReallySuppress");
        startInfo.ArgumentList.Add("/l*v");
        startInfo.ArgumentList.Add(msiLog);

        // Disposing the Process object does not end msiexec; an interrupted install keeps running.
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("msiexec konnte nicht gestartet werden.");

        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Der Dienst wird während der Installation beendet (z. B. Selbstaktualisierung):
            // weder Erfolg noch Fehlschlag bedeuten hier etwas.
            _log.Info("Dienst wird beendet, während msiexec läuft — Bewertung erfolgt nach dem Neustart.");
            // -1 is not an msiexec code; it only marks that no exit code was read.
            return new InstallResult(InstallOutcome.Interrupted, -1);
        }

        return process.ExitCode switch
        {
            ErrorSuccess => new InstallResult(InstallOutcome.Success, process.ExitCode),
            // Neustart eingeleitet oder nötig: bewertet wird nach dem Neustart.
            ErrorSuccessRebootInitiated or ErrorSuccessRebootRequired
                => new InstallResult(InstallOutcome.Interrupted, process.ExitCode),
            // Ein Vorgang war bereits laufend (1618) oder der Installerdienst war nicht erreichbar (1601):
            // das ist ein vorübergehender Zustand.
            ErrorInstallServiceFailure or ErrorInstallAlreadyRunning
                => new InstallResult(InstallOutcome.Busy, process.ExitCode),
            _ => new InstallResult(InstallOutcome.Failed, process.ExitCode),
        };
    }
}
