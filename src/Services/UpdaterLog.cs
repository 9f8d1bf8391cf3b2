using BelveLix.Services.Abstractions;
using Microsoft.Extensions.Logging;

namespace BelveLix.Services;

/// <summary>Schreibt die Meldungen des Updaters in das Protokoll des Hosts.</summary>
public sealed class UpdaterLog : IUpdaterLog
{
    private readonly ILogger<UpdaterLog> _logger;

    public UpdaterLog(ILogger<UpdaterLog> logger)
    {
        _logger = logger;
    }

    public void Info(string message) => _logger.LogInformation("{Message}", message);

    public void Error(string message, Exception? exception = null) => _logger.LogError(exception, "{Message}", message);
}
