/*
 * Runs the real hosted update worker, registered through AddBelveLix, against prepared registry
 * versions, feeds and staging or recovery records. Lauf clears the old status, starts the worker,
 * polls the UpdaterStatus State value until the expected state and stops the worker. The test then
 * checks the registry, the staging store and the recovery store. Config sets zero start and
 * download delays and a 250 ms tick so that each run fits into the 90-second wait.
 */
using BelveLix.Models;
using BelveLix.Services;
using BelveLix.Services.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace BelveLix.Tests;

/// <summary>Der Update-Loop mit den echten Klassen, verbunden wie in Program.</summary>
public sealed class UpdateWorkerTests
{
    private static readonly UpdaterLog Log = new(NullLogger<UpdaterLog>.Instance);

    /// <summary>
    /// ersteFeedPruefung is in minutes. The crash-recovery test sets 60 so that the first feed
    /// check does not come during the run.
    /// </summary>
    private static UpdaterConfig Config(string? feedUrl, string dienst = "JaldaLiaService.exe", bool enabled = true, int ersteFeedPruefung = 0) => new()
    {
        SchoolServerFeedUrl = feedUrl, StagingDir = Umgebung.NeuerOrdner(), ExamFlagFile = Path.Combine(Umgebung.NeuerOrdner(), "ExamRunning"),
        InstallPolicy = InstallPolicy.Anytime, ProductServiceName = dienst, Enabled = enabled, MinimumFreeMegabytes = 1,
        StartupDelay = TimeSpan.Zero, FirstFeedCheckDelay = TimeSpan.FromMinutes(ersteFeedPruefung), TickInterval = TimeSpan.FromMilliseconds(250),
        MaxDownloadJitter = TimeSpan.Zero, FeedRetryDelay = TimeSpan.FromHours(1),
    };

    /// <summary>Bietet über den Schulserver-Stand-in ein signiertes Paket an.</summary>
    private static string Angebot(string feedName, string version, string msi)
    {
        // The feed's version may differ from the MSI file it points to; for example, 9.0.0 and
        // 3.0.0 are offered with other packages.
        File.Copy(Umgebung.Msi(msi), Path.Combine(Umgebung.Www, $"JaldaLia-{msi}.msi"), overwrite: true);
        return new FeedSchluessel().Vertrauen().Veroeffentliche(feedName,
            FeedSchluessel.Payload(version, Umgebung.Url($"JaldaLia-{msi}.msi"), Umgebung.Sha256(Umgebung.Msi(msi))));
    }

    /// <summary>
    /// Performs a real msiexec install, so the registry version and product files match the given
    /// version.
    /// </summary>
    private static async Task Installiert(string version)
    {
        var config = Config(null);
        var result = await new InstallLauncher(new StagingStore(config), Log).RunAsync(Umgebung.Msi(version), Version.Parse(version), default);
        Assert.Equal(InstallOutcome.Success, result.Outcome);
    }

    private static async Task<ServiceProvider> Lauf(UpdaterConfig config, string bisZustand)
    {
        // Old status is deleted first so that a State left by an earlier test cannot satisfy the
        // wait.
        using (var key = Umgebung.JaldaLiaKey()) key.DeleteSubKeyTree("UpdaterStatus", throwOnMissingSubKey: false);
        var services = new ServiceCollection().AddLogging().AddBelveLix(config).BuildServiceProvider();
        var worker = services.GetRequiredService<IHostedService>();
        await worker.StartAsync(default);
        // The worker is stopped even when the state is not reached; the assertion afterwards
        // reports the last State and Detail.
        var erreicht = await Umgebung.WarteAuf(() => Umgebung.Status("State") == bisZustand);
        await worker.StopAsync(default);
        Assert.True(erreicht, $"Zustand {Umgebung.Status("State")}: {Umgebung.Status("Detail")}");
        return services;
    }

    [Fact]
    public async Task Neuere_Version_wird_geladen_geprueft_installiert_und_gesichert()
    {
        await Installiert("1.0.0");
        var services = await Lauf(Config(Angebot("feed-neu.json", "2.0.0", "2.0.0")), UpdateWorker.Zustand.Installed);

        using (var key = Umgebung.JaldaLiaKey()) Assert.Equal("2.0.0", key.GetValue("Version"));
        Assert.Equal("2.0.0", Umgebung.Status("TargetVersion"));
        // After success the package is kept as the known-good copy, and staging holds neither a
        // record nor an MSI.
        Assert.True(File.Exists(services.GetRequiredService<IRecoveryStore>().KnownGoodPath));
        var staging = services.GetRequiredService<IStagingStore>();
        Assert.Null(staging.Load());
        Assert.Empty(Directory.GetFiles(staging.StagingDir, "*.msi"));
    }

    [Fact]
    public async Task Pruefungsflag_haelt_das_bereitgelegte_Paket_zurueck()
    {
        // Only the registry Version is set to 1.0.0, and the 2.0.0 offer is then downloaded and
        // staged.
        using (var key = Umgebung.JaldaLiaKey()) key.SetValue("Version", "1.0.0");
        var config = Config(Angebot("feed-pruefung.json", "2.0.0", "2.0.0"));
        // The flag exists from the start, so the package is staged but held at Waiting.
        File.WriteAllText(config.ExamFlagFile, "");
        var services = await Lauf(config, UpdateWorker.Zustand.Waiting);

        Assert.Contains("ExamRunning", Umgebung.Status("Detail"));
        Assert.Equal("2.0.0", services.GetRequiredService<IStagingStore>().Load()?.Version);
    }

    [Fact]
    public async Task Fehlgeschlagener_msiexec_Lauf_wird_gezaehlt_und_verschoben()
    {
        using (var key = Umgebung.JaldaLiaKey()) key.SetValue("Version", "1.0.0");
        // This MSI makes msiexec return 1603. The record counts one failure, the next attempt is
        // more than 50 minutes away and no pending install remains.
        var services = await Lauf(Config(Angebot("feed-kaputt.json", "3.0.0", "kaputt")), UpdateWorker.Zustand.Failed);

        var staged = services.GetRequiredService<IStagingStore>().Load()!;
        Assert.Equal(1, staged.FailedAttempts);
        Assert.True(staged.NextAttemptUtc > DateTimeOffset.UtcNow.AddMinutes(50));
        Assert.Null(services.GetRequiredService<IRecoveryStore>().LoadPending());
        Assert.Contains("1603", Umgebung.Status("Detail"));
    }

    [Fact]
    public async Task Defekte_Installation_wird_repariert_und_zurueckgerollt()
    {
        await Installiert("1.0.0");
        // Der Produktdienst ist unter diesem Namen nicht registriert: jede Health-Prüfung schlägt fehl.
        var config = Config(Angebot("feed-defekt.json", "2.0.0", "2.0.0"), dienst: "FehlenderDienst");
        // 1.0.0 is registered as known good before the run, so a rollback target exists when the
        // health check fails.
        new RecoveryStore(config, new StagingStore(config), Log)
            .PromoteToKnownGood(Umgebung.Msi("1.0.0"), new Version(1, 0, 0), new[] { Umgebung.Herausgeber }, Umgebung.Sha256(Umgebung.Msi("1.0.0")));
        var services = await Lauf(config, UpdateWorker.Zustand.Failed);

        Assert.True(File.Exists(Path.Combine(config.StagingDir, "repair-2.0.0.log")));
        Assert.True(File.Exists(Path.Combine(config.StagingDir, "rollback-1.0.0.log")));
        // Repair and rollback each write a log named after their version, and the registry returns
        // to 1.0.0 after the rollback.
        using (var key = Umgebung.JaldaLiaKey()) Assert.Equal("1.0.0", key.GetValue("Version"));
        Assert.Equal(1, services.GetRequiredService<IStagingStore>().Load()!.FailedAttempts);
        Assert.Contains("FehlenderDienst", Umgebung.Status("Detail"));
    }

    [Fact]
    public async Task Unterbrochener_Lauf_wird_nach_dem_Neustart_bewertet()
    {
        // The scene is an interrupted install: 2.0.0 is installed and a staged package plus a
        // pending record exist, but no feed is set.
        await Installiert("2.0.0");
        var config = Config(null, ersteFeedPruefung: 60);
        var staging = new StagingStore(config);
        var msi = Path.Combine(config.StagingDir, "JaldaLia-2.0.0.msi");
        File.Copy(Umgebung.Msi("2.0.0"), msi);
        staging.Save(new StagedPackage { Version = "2.0.0", Sha256 = Umgebung.Sha256(msi), FileName = "JaldaLia-2.0.0.msi" });
        new RecoveryStore(config, staging, Log).SavePending(new PendingInstall
        {
            Version = "2.0.0", Sha256 = Umgebung.Sha256(msi), MsiPath = msi, Action = "install", StartedUtc = DateTimeOffset.UtcNow,
        });
        // At startup the worker evaluates the pending record, reaches Installed, removes the
        // record and stores 2.0.0 as known good.
        var services = await Lauf(config, UpdateWorker.Zustand.Installed);

        var recovery = services.GetRequiredService<IRecoveryStore>();
        Assert.Null(recovery.LoadPending());
        Assert.Equal("2.0.0", recovery.LoadKnownGood()?.Version);
    }

    [Fact]
    public async Task Abgeschalteter_Updater_meldet_nur_Disabled()
    {
        // A newer version is offered, yet a disabled updater must only report Disabled.
        var services = await Lauf(Config(Angebot("feed-aus.json", "9.0.0", "2.0.0"), enabled: false), UpdateWorker.Zustand.Disabled);
        // The extra second confirms that the state stays Disabled and that nothing is downloaded
        // into staging.
        await Task.Delay(1000);
        Assert.Equal(UpdateWorker.Zustand.Disabled, Umgebung.Status("State"));
        Assert.Empty(Directory.GetFileSystemEntries(services.GetRequiredService<IStagingStore>().StagingDir));
    }

    [Fact]
    public async Task HealthChecker_meldet_fehlende_Datei_fehlende_Version_und_laufenden_Dienst()
    {
        var installiert = new InstalledVersionProvider();
        var datei = await new HealthChecker(new UpdaterConfig { RequiredFiles = new[] { "Fehlt.exe" } }, installiert).CheckAsync(default);
        Assert.NotEqual(HealthState.Running, datei.State);
        Assert.Contains("Fehlt.exe", datei.Detail);

        // Without a Version value the check must name the missing product version.
        using (var key = Umgebung.JaldaLiaKey()) key.DeleteValue("Version", throwOnMissingValue: false);
        var version = await new HealthChecker(new UpdaterConfig { RequiredFiles = Array.Empty<string>() }, installiert).CheckAsync(default);
        Assert.NotEqual(HealthState.Running, version.State);
        Assert.Contains("Keine Produktversion", version.Detail);

        // Standardeinstellung nennt JaldaLiaService.exe, der Dienst heißt JaldaLiaService.
        using (var key = Umgebung.JaldaLiaKey()) key.SetValue("Version", "1.0.0");
        // Version is written back first; without it this check would fail the same way as the
        // previous one.
        var dienst = await new HealthChecker(new UpdaterConfig { RequiredFiles = Array.Empty<string>() }, installiert).CheckAsync(default);
        Assert.Equal(HealthState.Running, dienst.State);
    }
}
