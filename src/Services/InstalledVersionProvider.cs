/*
 * Reads the product's "Version" string from the HKLM 64-bit registry view and parses it. It
 * returns null for a missing key, a missing or non-string value, unparseable text, or any registry
 * exception.
 */
using BelveLix.Services.Abstractions;
using Microsoft.Win32;

namespace BelveLix.Services;

/// <summary>
/// Liest die installierte Produktversion aus der 64-Bit-Registrysicht von HKLM.
/// </summary>
public sealed class InstalledVersionProvider : IInstalledVersionProvider
{
    public Version? Get()
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\JaldaLia");
            return Version.TryParse(key?.GetValue("Version") as string, out var v) ? v : null;
        }
        catch
        {
            return null;
        }
    }
}
