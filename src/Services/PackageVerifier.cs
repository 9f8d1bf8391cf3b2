/*
 * Checks a downloaded package in three stages and stops at the first one that fails, returning a
 * failed VerificationResult with a German message. First the stream's SHA-256 is compared with the
 * feed value, then the Authenticode signature of the file behind the stream is checked, and last
 * the signer certificate's Organization is matched against an allow-list. The stream must be a
 * FileStream, because the signature checks work on its file path. The two private helpers read a
 * single attribute out of the certificate subject, splitting it only on commas that are outside
 * quotes and not escaped.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BelveLix.Models;
using BelveLix.Services.Abstractions;

namespace BelveLix.Services;

public sealed class PackageVerifier : IPackageVerifier
{
    private readonly UpdaterConfig _config;
    private readonly IUpdaterLog _log;

    public PackageVerifier(UpdaterConfig config, IUpdaterLog log)
    {
        _config = config;
        _log = log;
    }

    public async Task<VerificationResult> VerifyAsync(
        Stream package,
        string expectedSha256,
        IReadOnlyList<string> allowedPublishers,
        CancellationToken ct)
    {
        package.Position = 0;
        // The stream is rewound before and after hashing, so the hash covers the whole file and
        // the caller gets the stream back at position 0.
        var actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(package, ct));
        package.Position = 0;

        // The computed hash is lowercase hex, and the comparison ignores case and trims the
        // expected value, so an uppercase feed value with spaces around it still matches.
        if (!actual.Equals(expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            return VerificationResult.Fail("SHA-256 stimmt nicht mit dem Feed überein");

        // This check comes after the hash check, so a stream that is not a FileStream but has the
        // wrong hash gets a failed result instead of this exception.
        if (package is not FileStream fs)
            throw new ArgumentException("Erwartet wird ein FileStream.", nameof(package));

        var path = fs.Name;
        var trust = AuthenticodeVerifier.Verify(path, revocationCheck: true);
        // Any nonzero result counts as a failure and is shown as eight hex digits.
        if (trust != 0)
        {
            if (!AuthenticodeVerifier.IsRevocationUnavailable(trust))
                return VerificationResult.Fail($"Authenticode-Signatur ungültig (0x{trust:X8})");

            _log.Info("Sperrlisten-Abruf nicht möglich — Signatur wird ohne Sperrprüfung akzeptiert.");
            // Only a result that IsRevocationUnavailable accepts gets a second check without
            // revocation; any other nonzero result has already returned.
            trust = AuthenticodeVerifier.Verify(path, revocationCheck: false);
            if (trust != 0)
                return VerificationResult.Fail($"Authenticode-Signatur ungültig (0x{trust:X8})");
        }

        try
        {
            // Errors while reading the certificate or matching publishers are caught below and
            // returned as a failed result, not thrown.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            var organization = GetDistinguishedNameValue(cert.Subject, "O");
            if (organization is null) return VerificationResult.Fail("Zertifikat ohne Organisation: " + cert.Subject);

            // A non-empty list from the caller replaces the configured ExpectedPublishers; it does
            // not add to them.
            var allowList = allowedPublishers.Count > 0 ? allowedPublishers : _config.ExpectedPublishers;
            // The whole Organization value must match one entry, ignoring case, so "Example GmbH"
            // does not match the entry "Example".
            var ok = allowList.Any(p => organization.Equals(p, StringComparison.OrdinalIgnoreCase));
            if (!ok) return VerificationResult.Fail("Signiert von unerwartetem Herausgeber: " + organization);
        }
        catch (Exception ex)
        {
            return VerificationResult.Fail("Signaturzertifikat nicht lesbar: " + ex.Message);
        }

        return new VerificationResult(true, null);
    }

    /// <summary>
    /// Returns the first matching attribute value, or null. For 'CN=App, O="Firma, GmbH", C=DE' the
    /// split gives three parts, and for "O" the result is Firma, GmbH with the quotes removed and
    /// any doubled quotes inside reduced to one. Keys are trimmed and compared without case, and
    /// parts without '=' or starting with '=' are skipped.
    /// </summary>
    private static string? GetDistinguishedNameValue(string distinguishedName, string attribute)
    {
        foreach (var part in SplitDistinguishedName(distinguishedName))
        {
            var idx = part.IndexOf('=');
            if (idx <= 0) continue;
            if (!part[..idx].Trim().Equals(attribute, StringComparison.OrdinalIgnoreCase)) continue;

            var value = part[(idx + 1)..].Trim();
            if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
                value = value[1..^1].Replace("\"\"", "\"");
            return value;
        }
        return null;
    }

    /// <summary>
    /// Quote characters are kept in the parts they belong to, and so is the backslash before an
    /// escaped comma. An empty last part is not returned.
    /// </summary>
    private static IEnumerable<string> SplitDistinguishedName(string distinguishedName)
    {
        var current = new System.Text.StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < distinguishedName.Length; i++)
        {
            var ch = distinguishedName[i];
            if (ch == '"') inQuotes = !inQuotes;
            if (ch == ',' && !inQuotes && (i == 0 || distinguishedName[i - 1] != '\\'))
            {
                yield return current.ToString();
                current.Clear();
                continue;
            }
            current.Append(ch);
        }
        if (current.Length > 0) yield return current.ToString();
    }
}
