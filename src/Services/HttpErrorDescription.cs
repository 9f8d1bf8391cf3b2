/*
 * Turns an exception into German text: a short form for the status display (Reason) and a long
 * form for the log (Describe). Only an HttpRequestException that carries a status code gets
 * status-specific wording; everything else falls back to the exception message. Describe reuses
 * Reason for status codes other than 407.
 */
using System.Net;
using System.Net.Http;

namespace BelveLix.Services;

/// <summary>
/// Übersetzt Fehlerdaten in lesbaren Text für Protokollzeile und Statusanzeige.
/// </summary>
public static class HttpErrorDescription
{
    /// <summary>
    /// Kurze Fassung für die Statusanzeige.
    /// </summary>
    public static string Reason(Exception ex)
    {
        // Matches only when StatusCode has a value, so 503 gives "HTTP 503 (ServiceUnavailable)".
        if (ex is HttpRequestException { StatusCode: { } status })
            return status == HttpStatusCode.ProxyAuthenticationRequired
                ? "Proxy verlangt Anmeldung (HTTP 407)"
                : $"HTTP {(int)status} ({status})";
        return ex.Message;
    }

    public static string Describe(Exception ex)
    {
        var status = ex is HttpRequestException { StatusCode: { } s } ? s : (HttpStatusCode?)null;
        // Without a status code, Describe and Reason return the same text.
        if (status is null) return ex.Message;

        return status switch
        {
            HttpStatusCode.ProxyAuthenticationRequired =>
                "Proxy verlangt eine Anmeldung, die das Computerkonto nicht erfüllt (HTTP 407). "
                + "Abhilfe: update-server.example am Proxy ohne Anmeldung freigeben. "
                + $"Rohtext: {ex.Message}",
            _ => $"{Reason(ex)}. Rohtext: {ex.Message}",
        };
    }
}
