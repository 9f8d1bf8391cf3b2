using System.Net.Http;

namespace BelveLix.Services.Abstractions;

/// <summary>Injiziert die langlebigen HttpClient-Instanzen.</summary>
public interface IHttpClientProvider
{
    /// <summary>Client für Feed/Manifest.</summary>
    HttpClient Feed { get; }
    /// <summary>Client für Installer-Downloads.</summary>
    HttpClient Download { get; }
}
