/*
 * Keeps two kinds of recovery state in the staging directory. pending.json describes an install
 * that is in progress, and the known-good subdirectory holds a copy of the last confirmed MSI
 * together with its metadata. Every write first calls _staging.EnsureSecured. Reads go through
 * Read, which turns a missing file, an unreadable file or invalid JSON into null.
 */
using System.Text.Json;
using BelveLix.Models;
using BelveLix.Services.Abstractions;

namespace BelveLix.Services;

public sealed class RecoveryStore : IRecoveryStore
{
    private readonly UpdaterConfig _config;
    private readonly IStagingStore _staging;
    private readonly IUpdaterLog _log;
    /// <summary>
    /// Indented output is used for pending and known-good metadata alike.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    // Eine einzige Rückfalldatei: Paket und Metadaten liegen als known-good.msi/.json
    // im Unterverzeichnis known-good des Staging-Verzeichnisses, mit festem Dateinamen.
    private const string KnownGoodFileName = "known-good.msi";

    public RecoveryStore(UpdaterConfig config, IStagingStore staging, IUpdaterLog log)
    {
        _config = config;
        _staging = staging;
        _log = log;
    }

    private string PendingPath => Path.Combine(_config.StagingDir, "pending.json");
    private string KnownGoodDir => Path.Combine(_config.StagingDir, "known-good");
    private string KnownGoodMetaPath => Path.Combine(KnownGoodDir, "known-good.json");
    public string KnownGoodPath => Path.Combine(KnownGoodDir, KnownGoodFileName);

    public PendingInstall? LoadPending() => Read<PendingInstall>(PendingPath);

    /// <summary>
    /// Unlike ClearPending and PromoteToKnownGood, this method lets exceptions from EnsureSecured
    /// or the write reach the caller.
    /// </summary>
    public void SavePending(PendingInstall pending)
    {
        _staging.EnsureSecured();
        File.WriteAllText(PendingPath, JsonSerializer.Serialize(pending, Options));
    }

    public void ClearPending()
    {
        try { if (File.Exists(PendingPath)) File.Delete(PendingPath); } catch { /* ignorieren */ }
    }

    public void PromoteToKnownGood(string msiPath, Version version, IReadOnlyList<string> allowedPublishers, string sha256)
    {
        try
        {
            _staging.EnsureSecured();
            // A missing source file returns without a log entry and keeps the earlier known-good
            // package.
            if (!File.Exists(msiPath)) return;
            Directory.CreateDirectory(KnownGoodDir);
            // The MSI copy replaces the old one before the metadata is written, and a failure at
            // either step is only logged. FileName records the fixed name, not the name of the
            // source file.
            File.Copy(msiPath, KnownGoodPath, overwrite: true);
            File.WriteAllText(KnownGoodMetaPath, JsonSerializer.Serialize(new KnownGoodPackage
            {
                Version = version.ToString(),
                FileName = KnownGoodFileName,
                Sha256 = sha256,
                AllowedPublishers = allowedPublishers.ToList(),
                ConfirmedUtc = DateTimeOffset.UtcNow
            }, Options));
            _log.Info($"Version {version} als funktionsfähiges Rückfallpaket gesichert.");
        }
        catch (Exception ex)
        {
            _log.Error("Rückfallpaket konnte nicht gesichert werden.", ex);
        }
    }

    /// <summary>Entfernt Rückfalldateien, die frühere Fassungen direkt im
    /// Staging-Verzeichnis abgelegt haben.</summary>
    public void RemoveLegacyArtifacts()
    {
        // These are the current file names, but looked for directly in the staging directory
        // rather than in the known-good subdirectory, so current files are not touched.
        foreach (var legacy in new[] { "known-good.json", KnownGoodFileName })
        {
            var path = Path.Combine(_config.StagingDir, legacy);
            try
            {
                if (!File.Exists(path)) continue;
                File.Delete(path);
                _log.Info("Rest einer früheren Fassung entfernt: " + legacy);
            }
            catch { }
        }
    }

    public KnownGoodPackage? LoadKnownGood()
    {
        var meta = Read<KnownGoodPackage>(KnownGoodMetaPath);
        // Metadata without the MSI copy beside it counts as no known-good package.
        return meta is not null && File.Exists(KnownGoodPath) ? meta : null;
    }

    internal static T? Read<T>(string path) where T : class
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(path))
                : null;
        }
        catch { return null; }
    }
}
