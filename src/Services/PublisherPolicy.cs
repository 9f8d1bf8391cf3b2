/*
 * Stores the publisher list from the feed under HKLM (64-bit view) and merges it with the
 * configured publishers when they are read back. Remember writes the list as one
 * semicolon-separated string. GetTrusted starts from ExpectedPublishers and adds each stored name
 * not already present, ignoring case. If writing fails, the error is logged; if reading fails, the
 * configured set is returned.
 */
using Microsoft.Win32;
using BelveLix.Models;
using BelveLix.Services.Abstractions;

namespace BelveLix.Services;

public sealed class PublisherPolicy : IPublisherPolicy
{
    private readonly UpdaterConfig _config;
    private readonly IUpdaterLog _log;
    private const string PolicyKey = @"SOFTWARE\JaldaLia";
    private const string ValueName = "UpdaterTrustedPublishers";

    public PublisherPolicy(UpdaterConfig config, IUpdaterLog log)
    {
        _config = config;
        _log = log;
    }

    public void Remember(IReadOnlyList<string> fromFeed)
    {
        // An empty feed list leaves the stored value unchanged, so the last list that was
        // remembered stays in effect.
        if (fromFeed.Count == 0) return;
        try
        {
            using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = lm.CreateSubKey(PolicyKey)!;
            key.SetValue(ValueName, string.Join(";", fromFeed), RegistryValueKind.String);
        }
        catch (Exception ex)
        {
            _log.Error("Herausgeberliste konnte nicht gespeichert werden.", ex);
        }
    }

    public IReadOnlyList<string> GetTrusted()
    {
        var result = new List<string>(_config.ExpectedPublishers);
        try
        {
            using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = lm.OpenSubKey(PolicyKey);
            if (key?.GetValue(ValueName) is string extra && extra.Length > 0)
            {
                // Both ';' and ',' are separators. With the configured list ["A"] and the stored
                // value "A; B,a", the result is ["A", "B"].
                foreach (var name in extra.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (!result.Contains(name, StringComparer.OrdinalIgnoreCase))
                        result.Add(name);
                }
            }
        }
        catch { /* bleibt beim festen Satz */ }
        return result;
    }
}
