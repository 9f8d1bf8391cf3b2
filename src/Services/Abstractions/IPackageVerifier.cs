using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BelveLix.Services.Abstractions;

/// <summary>Ergebnis der Stream-Verifikation einer .msi.</summary>
public sealed record VerificationResult(bool Ok, string? Failure, string? Publisher = null)
{
    public static VerificationResult Fail(string failure) => new(false, failure);
}

/// <summary>
/// Works on an open stream, so hash and signer are checked against the same bytes; Failure explains
/// a false Ok.
/// </summary>
public interface IPackageVerifier
{
    /// <summary>Prüft SHA256 (redundant zur Feed-Signatur) und Authenticode-Signatur inkl. Publisher-Prüfung im Stream.</summary>
    Task<VerificationResult> VerifyAsync(
        Stream package,
        string expectedSha256,
        IReadOnlyList<string> allowedPublishers,
        CancellationToken ct);
}
