using System.Threading;
using System.Threading.Tasks;
using BelveLix.Models;

namespace BelveLix.Services.Abstractions;

/// <summary>Holt den signierten Feed; erst schulinterner Server, dann öffentlicher Fallback, beide byte-genau signaturgeprüft.</summary>
public interface IFeedClient
{
    /// <summary>Lädt und verifiziert den Feed.
    /// <paramref name="nurOeffentlich"/> überspringt den schulinternen Server und wählt direkt den signierten öffentlichen Feed.</summary>
    Task<FeedResult> FetchAsync(CancellationToken ct, bool nurOeffentlich = false);
}
