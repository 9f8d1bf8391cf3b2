using BelveLix.Models;
using BelveLix.Services.Abstractions;
using Microsoft.Extensions.Hosting;

namespace BelveLix.Services;

/// <summary>
/// Der Update-Loop: Feed prüfen, herunterladen und prüfen, auf das Gate warten, installieren,
/// Health-Prüfung, bei Defekt Reparatur und Rückfall.
/// </summary>
public sealed class UpdateWorker : BackgroundService
{
    /// <summary>Zustandsnamen unter UpdaterStatus\State für die Managementkonsole.</summary>
    public static class Zustand
    {
        public const string Disabled = "Disabled", UpToDate = "UpToDate", Checking = "Checking",
            Downloading = "Downloading", Staged = "Staged", Waiting = "Waiting", Installing = "Installing",
            Recovering = "Recovering", Installed = "Installed", RolledBack = "RolledBack", Failed = "Failed", Error = "Error";
    }

    private const string Install = "install", Repair = "repair", Rollback = "rollback";

    private readonly UpdaterConfig _config;
    private readonly IFeedClient _feed;
    private readonly IUpdateDownloader _downloader;
    private readonly IStagingStore _staging;
    private readonly IPackageVerifier _verifier;
    private readonly IPublisherPolicy _publishers;
    private readonly IInstalledVersionProvider _installed;
    private readonly IInstallGate _gate;
    private readonly IInstallLauncher _launcher;
    private readonly IHealthChecker _health;
    private readonly IRecoveryStore _recovery;
    private readonly IStatusReporter _status;
    private readonly IUpdaterLog _log;

    private DateTimeOffset _nextFeedCheck;
    private bool _nurOeffentlich;
    private FeedResult? _angebot;
    private DateTimeOffset? _downloadFaellig;
    private bool _neustartAusstehend;

    public UpdateWorker(UpdaterConfig config, IFeedClient feed, IUpdateDownloader downloader, IStagingStore staging,
        IPackageVerifier verifier, IPublisherPolicy publishers, IInstalledVersionProvider installed, IInstallGate gate,
        IInstallLauncher launcher, IHealthChecker health, IRecoveryStore recovery, IStatusReporter status, IUpdaterLog log)
    {
        _config = config;
        _feed = feed;
        _downloader = downloader;
        _staging = staging;
        _verifier = verifier;
        _publishers = publishers;
        _installed = installed;
        _gate = gate;
        _launcher = launcher;
        _health = health;
        _recovery = recovery;
        _status = status;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (!_config.Enabled)
        {
            _status.Report(Zustand.Disabled, "Updater abgeschaltet (UpdaterEnabled = 0)");
            return;
        }

        _nextFeedCheck = DateTimeOffset.UtcNow + _config.FirstFeedCheckDelay;
        await Task.Delay(_config.StartupDelay, ct);
        await SicherAsync(async () =>
        {
            _recovery.RemoveLegacyArtifacts();
            // Ein gespeicherter Lauf heißt: msiexec wurde durch Neustart oder Dienststopp unterbrochen.
            if (_recovery.LoadPending() is { } pending)
            {
                _log.Info($"Unterbrochener Lauf ({pending.Action} {pending.Version}) wird nach dem Neustart bewertet.");
                await BewertenAsync(pending, ct);
            }
        }, ct);

        using var timer = new PeriodicTimer(_config.TickInterval);
        do
        {
            await SicherAsync(() => TickAsync(ct), ct);
        } while (await timer.WaitForNextTickAsync(ct));
    }

    private async Task SicherAsync(Func<Task> schritt, CancellationToken ct)
    {
        try
        {
            await schritt();
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Fehler("Fehler im Update-Zyklus", ex);
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        if (DateTimeOffset.UtcNow >= _nextFeedCheck)
            await FeedPruefenAsync(ct);
        if (_angebot is not null && DateTimeOffset.UtcNow >= _downloadFaellig)
            await HerunterladenAsync(_angebot, ct);
        if (!_neustartAusstehend && _staging.Load() is { } staged
            && (staged.NextAttemptUtc is null || staged.NextAttemptUtc <= DateTimeOffset.UtcNow))
            await InstallierenAsync(staged, ct);
    }

    private async Task FeedPruefenAsync(CancellationToken ct)
    {
        _status.Report(Zustand.Checking, "Feed wird geprüft");
        try
        {
            var feed = await _feed.FetchAsync(ct, _nurOeffentlich);
            _nurOeffentlich = false;
            _nextFeedCheck = DateTimeOffset.UtcNow + TimeSpan.FromMinutes(_config.IntervalMinutes);
            _log.Info($"Feed von {feed.Source} geprüft: Version {feed.Payload.Version}");

            if (!Version.TryParse(feed.Payload.Version, out var angeboten))
                throw new InvalidDataException("Feed-Version nicht lesbar: " + feed.Payload.Version);
            var installiert = _installed.Get();
            if (installiert is not null && angeboten <= installiert)
            {
                _status.Report(Zustand.UpToDate, $"Version {installiert} ist aktuell", installiert.ToString());
                return;
            }
            if (_staging.Load() is { } staged && staged.Version == angeboten.ToString())
                return;

            var versatz = TimeSpan.FromMilliseconds(Random.Shared.NextDouble() * _config.MaxDownloadJitter.TotalMilliseconds);
            _angebot = feed;
            _downloadFaellig = DateTimeOffset.UtcNow + versatz;
            _status.Report(Zustand.Downloading, $"Download von {angeboten} in {versatz:mm\\:ss} min", angeboten.ToString());
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _nextFeedCheck = DateTimeOffset.UtcNow + _config.FeedRetryDelay;
            Fehler("Feed-Prüfung fehlgeschlagen", ex);
        }
    }

    private async Task HerunterladenAsync(FeedResult feed, CancellationToken ct)
    {
        _angebot = null;
        var payload = feed.Payload;
        var version = Version.Parse(payload.Version).ToString();
        _status.Report(Zustand.Downloading, "Download von " + payload.MsiUrl, version);
        try
        {
            _staging.EnsureSecured();
            var path = await _downloader.DownloadAsync(payload.MsiUrl, $"JaldaLia-{version}.msi", ct,
                feed.FromSchoolServer ? feed.Source.Host : null);
            _log.Info($"Paket {version} geladen, wird geprüft: {path}");

            VerificationResult pruefung;
            await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                pruefung = await _verifier.VerifyAsync(stream, payload.Sha256, Erlaubte(payload.AllowedPublishers), ct);
            if (!pruefung.Ok)
            {
                File.Delete(path);
                // Ein Paket vom Schulserver, das die Prüfung nicht besteht: nächster Versuch über den öffentlichen Feed.
                _nurOeffentlich = feed.FromSchoolServer;
                _nextFeedCheck = DateTimeOffset.UtcNow + _config.FeedRetryDelay;
                _log.Error($"Paket {version} abgelehnt: {pruefung.Failure}");
                _status.Report(Zustand.Error, "Paket abgelehnt: " + pruefung.Failure, version);
                return;
            }

            _staging.Save(new StagedPackage
            {
                Version = version,
                Sha256 = payload.Sha256,
                FileName = Path.GetFileName(path),
                AllowedPublishers = payload.AllowedPublishers.ToList(),
            });
            _status.Report(Zustand.Staged, "Paket geprüft und bereitgelegt", version);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _nextFeedCheck = DateTimeOffset.UtcNow + _config.FeedRetryDelay;
            Fehler("Download fehlgeschlagen", ex, version);
        }
    }

    private async Task InstallierenAsync(StagedPackage staged, CancellationToken ct)
    {
        if (!_staging.IsSecured(out var unsicher))
        {
            _status.Report(Zustand.Waiting, unsicher, staged.Version);
            return;
        }
        var gate = _gate.Evaluate();
        if (!gate.Proceed)
        {
            _status.Report(Zustand.Waiting, gate.Reason, staged.Version);
            return;
        }

        var path = _staging.GetPackagePath(staged);
        var pending = new PendingInstall
        {
            Version = staged.Version, Sha256 = staged.Sha256, MsiPath = path, Action = Install, StartedUtc = DateTimeOffset.UtcNow,
        };
        VerificationResult pruefung;
        InstallResult? result = null;
        // Die Datei bleibt bis zum Ende von msiexec geöffnet, damit niemand sie nach der Prüfung austauscht.
        await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            pruefung = await _verifier.VerifyAsync(stream, staged.Sha256, Erlaubte(staged.AllowedPublishers), ct);
            if (pruefung.Ok)
            {
                _recovery.SavePending(pending);
                _status.Report(Zustand.Installing, "msiexec installiert " + staged.Version, staged.Version);
                result = await _launcher.RunAsync(path, Version.Parse(staged.Version), ct);
            }
        }
        if (result is null)
        {
            _staging.Clear();
            _log.Error($"Bereitgelegtes Paket {staged.Version} abgelehnt: {pruefung.Failure}");
            _status.Report(Zustand.Error, "Bereitgelegtes Paket abgelehnt: " + pruefung.Failure, staged.Version);
            return;
        }

        switch (result.Outcome)
        {
            case InstallOutcome.Busy:
                _recovery.ClearPending();
                _status.Report(Zustand.Waiting, $"Anderer Installer aktiv (msiexec {result.ExitCode})", staged.Version);
                break;
            case InstallOutcome.Interrupted:
                _neustartAusstehend = true;
                _status.Report(Zustand.Waiting, $"Installation unterbrochen (msiexec {result.ExitCode}), Bewertung nach dem Neustart", staged.Version);
                break;
            case InstallOutcome.Failed:
                _recovery.ClearPending();
                Fehlgeschlagen(staged, $"msiexec-Fehler {result.ExitCode}");
                break;
            default:
                _log.Info($"msiexec fertig ({result.ExitCode}), Health-Prüfung für {staged.Version}.");
                await BewertenAsync(pending, ct);
                break;
        }
    }

    /// <summary>Health-Prüfung nach einem Lauf; bei Defekt Reparatur, dann Rückfall, höchstens MaxRecoveryAttempts Mal.</summary>
    private async Task BewertenAsync(PendingInstall pending, CancellationToken ct)
    {
        var report = await _health.CheckAsync(ct);
        while (report.State != HealthState.Running)
        {
            _log.Error($"Health-Prüfung nach {pending.Action} {pending.Version}: {report.Detail}");
            var knownGood = pending.RecoveryAttempts == 0 ? null : _recovery.LoadKnownGood();
            if (pending.RecoveryAttempts >= _config.MaxRecoveryAttempts || (pending.RecoveryAttempts > 0 && knownGood is null))
            {
                _recovery.ClearPending();
                if (_staging.Load() is { } staged) Fehlgeschlagen(staged, "Installation defekt: " + report.Detail);
                else _status.Report(Zustand.Failed, "Installation defekt: " + report.Detail, pending.Version);
                return;
            }

            pending.RecoveryAttempts++;
            pending.StartedUtc = DateTimeOffset.UtcNow;
            if (knownGood is not null)
            {
                pending.Action = Rollback;
                pending.Version = knownGood.Version;
                pending.Sha256 = knownGood.Sha256;
                pending.MsiPath = _recovery.KnownGoodPath;
            }
            else
            {
                pending.Action = Repair;
            }
            _recovery.SavePending(pending);
            _status.Report(Zustand.Recovering, $"{pending.Action} {pending.Version} ({report.Detail})", pending.Version);
            var version = Version.Parse(pending.Version);
            var result = knownGood is null
                ? await _launcher.RepairAsync(pending.MsiPath, version, ct)
                : await _launcher.RollBackAsync(pending.MsiPath, version, ct);
            if (result.Outcome == InstallOutcome.Interrupted)
            {
                _neustartAusstehend = true;
                return;
            }
            report = await _health.CheckAsync(ct);
        }

        _log.Info($"Health-Prüfung bestanden: {report.Detail}");
        if (pending.Action != Rollback)
        {
            var publishers = _staging.Load()?.AllowedPublishers ?? new List<string>();
            _recovery.PromoteToKnownGood(pending.MsiPath, Version.Parse(pending.Version), publishers, pending.Sha256);
            _publishers.Remember(publishers);
        }
        _staging.Clear();
        _recovery.ClearPending();
        _status.Report(pending.Action == Rollback ? Zustand.RolledBack : Zustand.Installed, report.Detail, _installed.Get()?.ToString());
    }

    private void Fehlgeschlagen(StagedPackage staged, string detail)
    {
        staged.FailedAttempts++;
        staged.NextAttemptUtc = DateTimeOffset.UtcNow + _config.FeedRetryDelay;
        _staging.Save(staged);
        _log.Error($"Installation von {staged.Version} fehlgeschlagen (Versuch {staged.FailedAttempts}): {detail}");
        _status.Report(Zustand.Failed, detail, staged.Version);
    }

    private IReadOnlyList<string> Erlaubte(IEnumerable<string> ausFeed) =>
        _publishers.GetTrusted().Union(ausFeed, StringComparer.OrdinalIgnoreCase).ToList();

    private void Fehler(string was, Exception ex, string? version = null)
    {
        _log.Error($"{was}: {HttpErrorDescription.Describe(ex)}", ex);
        _status.Report(Zustand.Error, $"{was}: {HttpErrorDescription.Reason(ex)}", version);
    }
}
