using BelveLix.Models;
using BelveLix.Services.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace BelveLix.Services;

/// <summary>Verbindet die Dienste hinter ihren Schnittstellen mit dem Update-Loop.</summary>
public static class ServiceRegistration
{
    public static IServiceCollection AddBelveLix(this IServiceCollection services, UpdaterConfig config)
    {
        services.AddSingleton(config);
        services.AddSingleton<IUpdaterLog, UpdaterLog>();
        services.AddSingleton<IHttpClientProvider, HttpClientProvider>();
        services.AddSingleton<IFeedClient, FeedClient>();
        services.AddSingleton<IStagingStore, StagingStore>();
        services.AddSingleton<IUpdateDownloader, UpdateDownloader>();
        services.AddSingleton<IPackageVerifier, PackageVerifier>();
        services.AddSingleton<IPublisherPolicy, PublisherPolicy>();
        services.AddSingleton<IInstalledVersionProvider, InstalledVersionProvider>();
        services.AddSingleton<IInstallGate, InstallGate>();
        services.AddSingleton<IInstallLauncher, InstallLauncher>();
        services.AddSingleton<IHealthChecker, HealthChecker>();
        services.AddSingleton<IRecoveryStore, RecoveryStore>();
        services.AddSingleton<IStatusReporter, RegistryStatusReporter>();
        services.AddHostedService<UpdateWorker>();
        return services;
    }
}
