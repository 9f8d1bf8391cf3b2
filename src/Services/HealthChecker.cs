/*
 * Checks whether the installed product is usable and, if its Windows service is not running, tries
 * to start it. CheckAsync tests in a fixed order: required files next to the executable, a
 * readable product version, no pending reboot-time file replacement in that directory, and finally
 * the service. The first failing test returns a Broken report. File versions that differ from the
 * registry version never fail the check; they are only appended as a note to a healthy result. The
 * service part runs on a thread-pool task because ServiceController calls block, for up to 45
 * seconds while waiting for a start.
 */
using System.Diagnostics;
using System.ServiceProcess;
using BelveLix.Models;
using BelveLix.Services.Abstractions;
using Microsoft.Win32;

namespace BelveLix.Services;

public sealed class HealthChecker : IHealthChecker
{
    /// <summary>
    /// Upper bound for WaitForStatus after a start or continue. Exceeding it throws, and the catch
    /// turns that into a Broken report.
    /// </summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(45);

    private readonly UpdaterConfig _config;
    private readonly IInstalledVersionProvider _installedVersion;

    public HealthChecker(UpdaterConfig config, IInstalledVersionProvider installedVersion)
    {
        _config = config;
        _installedVersion = installedVersion;
    }

    public async Task<HealthReport> CheckAsync(CancellationToken ct)
    {
        // Names are resolved against the application base directory, not the current directory,
        // and only the bare file names of missing entries are reported. An empty RequiredFiles
        // list passes this check.
        var missing = _config.RequiredFiles
            .Select(name => Path.Combine(AppContext.BaseDirectory, name))
            .Where(path => !File.Exists(path))
            .Select(Path.GetFileName)
            .ToList();
        if (missing.Count > 0)
            return HealthReport.Broken("Programmdateien fehlen: " + string.Join(", ", missing));

        // A null result covers a missing key or value as well as unparseable text.
        var registryVersion = _installedVersion.Get();
        if (registryVersion is null)
            return HealthReport.Broken("Keine Produktversion in der Registry");

        // Abweichende Dateiversionen werden nur als Hinweis mitgeführt, nicht als Fehler gewertet.
        if (HasPendingReplacement(AppContext.BaseDirectory, out var pending))
            return HealthReport.Broken($"Dateiaustausch steht noch aus ({pending}) — Neustart erforderlich");
        var deviating = _config.RequiredFiles
            .Select(name => (name, version: FileVersionInfo.GetVersionInfo(Path.Combine(AppContext.BaseDirectory, name)).FileVersion))
            .Where(f => Version.TryParse(f.version, out var v) && v != registryVersion)
            .Select(f => f.name + " " + f.version)
            .ToList();
        var versionHinweis = deviating.Count > 0
            ? " (Hinweis: abweichende Dateiversionen — " + string.Join(", ", deviating) + ")"
            : string.Empty;

        // The token only prevents the task from starting; once running, the blocking wait cannot
        // be cancelled by it.
        return await Task.Run(() =>
        {
            ServiceController? service = null;
            try
            {
                // Die Einstellung nennt die Exe-Datei; der Dienst ist unter ihrem Namen ohne Endung registriert.
                var serviceName = Path.GetFileNameWithoutExtension(_config.ProductServiceName);
                // Matches the service key name case-insensitively, not the display name.
                service = ServiceController.GetServices().FirstOrDefault(s =>
                    s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));

                if (service is null)
                    return HealthReport.Broken($"Dienst '{_config.ProductServiceName}' ist nicht registriert");

                // A running service is reported healthy without sending it any command.
                if (service.Status == ServiceControllerStatus.Running)
                    return HealthReport.Healthy("Dienst läuft, Dateien und Version vorhanden" + versionHinweis);

                // Start is only called for Stopped, Continue for Paused. Pending states are left to
                // settle and are then waited on.
                if (service.Status == ServiceControllerStatus.Stopped)
                    service.Start();
                else if (service.Status == ServiceControllerStatus.Paused)
                    service.Continue();
                // Pending states also reach this wait without a new command being sent.
                service.WaitForStatus(ServiceControllerStatus.Running, StartTimeout);
                return HealthReport.Healthy("Dienst nach Start betriebsbereit" + versionHinweis);
            }
            catch (Exception ex)
            {
                // Any exception, such as a refused start, missing rights or the timeout, becomes
                // Broken with its message.
                return HealthReport.Broken($"Dienst '{_config.ProductServiceName}' startet nicht: {ex.Message}");
            }
            finally
            {
                // service is still null when no matching service was found or the lookup threw.
                service?.Dispose();
            }
        }, ct);
    }

    /// <summary>
    /// Ermittelt aus den ausstehenden Umbenennungsvorgängen der Sitzungsverwaltung, welche Dateien im Verzeichnis
    /// erst beim nächsten Neustart ersetzt werden.
    /// </summary>
    private static bool HasPendingReplacement(string directory, out string detail)
    {
        // detail stays empty on every path that returns false.
        detail = string.Empty;
        try
        {
            // The 64-bit view is opened explicitly so a 32-bit process reads the same key.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var session = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
            // The value is a multi-string read as string[]. A missing key, a missing value or any
            // other value type yields false.
            if (session?.GetValue("PendingFileRenameOperations") is not string[] operations)
                return false;
            // Entries are matched by case-insensitive containment of the directory path. Empty
            // entries are skipped. Leading '\', '?' and '!' characters are stripped before the
            // file name is taken, so "\??\C:\App\x.dll" becomes "x.dll". Distinct collapses
            // repeated names.
            var betroffen = operations
                .Where(e => !string.IsNullOrEmpty(e)
                            && e.Contains(directory, StringComparison.OrdinalIgnoreCase))
                .Select(e => Path.GetFileName(e.TrimStart('\\', '?', '!')))
                .Distinct()
                .ToList();
            if (betroffen.Count == 0) return false;
            detail = string.Join(", ", betroffen);
            return true;
        }
        catch
        {
            return false; // nicht ermittelbar: Dateiprüfung und Dienststart bleiben einzige Zusicherung.
        }
    }
}
