using BelveLix.Models;

namespace BelveLix.Services.Abstractions;

/// <summary>Verwaltet gestagte Updates auf dem Dateisystem (nur SYSTEM schreibt).</summary>
public interface IStagingStore
{
    string StagingDir { get; }
    void EnsureSecured();
    bool IsSecured(out string reason);
    StagedPackage? Load();
    void Save(StagedPackage staged);
    void Clear();
    /// <summary>
    /// FileName is relative to the staging folder; this yields the full path.
    /// </summary>
    string GetPackagePath(StagedPackage staged);
}
