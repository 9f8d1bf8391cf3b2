using System.Threading;
using System.Threading.Tasks;

namespace BelveLix.Services.Abstractions;

/// <summary>Zustand des JaldaLia-Dienstes nach einer Installation.</summary>
public enum HealthState
{
    /// <summary>Läuft, Dateien vorhanden, keine Crash-Historie.</summary>
    Running,
    NotInstalled,
    Stopped,
    DllsMissing,
    CrashLoop,
    PathMissing
}

/// <summary>Ergebnis der Health-Prüfung.</summary>
public sealed record HealthReport(HealthState State, string Detail)
{
    public static HealthReport Healthy(string detail) => new(HealthState.Running, detail);
    public static HealthReport Broken(string detail) => new(HealthState.NotInstalled, detail);
}

/// <summary>
/// Checks the installed service after an install; Detail holds the text explaining the returned
/// State.
/// </summary>
public interface IHealthChecker
{
    Task<HealthReport> CheckAsync(CancellationToken ct);
}
