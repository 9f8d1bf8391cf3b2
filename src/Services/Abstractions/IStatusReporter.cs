namespace BelveLix.Services.Abstractions;

/// <summary>Meldet Update-Zustand/-Fortschritt. Alle Meldungen sind best-effort.</summary>
public interface IStatusReporter
{
    /// <summary>Setzt Zustand, aktuelle Aktion und Zielversion.</summary>
    void Report(string state, string? detail = null, string? targetVersion = null);
}
