/*
 * Builds an UpdaterConfig from values under HKLM (64-bit view). Each setting falls back to the
 * value from a new UpdaterConfig when it is missing, has the wrong registry type or is invalid. If
 * the key cannot be opened, every setting keeps its default. PublicFeedAllowed is set afterwards
 * from the machine role.
 */
using Microsoft.Win32;
using BelveLix.Models;

namespace BelveLix.Services;

public static class RegistryConfigLoader
{
    public static UpdaterConfig Load()
    {
        string? feedUrl = null;
        int? interval = null;
        int? enabled = null;
        string? policy = null;
        string? publishers = null;
        string? examUsers = null;
        string? examFlag = null;
        string? schoolServerIp = null;
        int? schoolUpdateDisabled = null;

        try
        {
            using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = lm.OpenSubKey(@"SOFTWARE\JaldaLia");
            if (key is not null)
            {
                feedUrl = key.GetValue("UpdaterFeedUrl") as string;
                schoolServerIp = key.GetValue("IP") as string;
                // The "as int?" casts only accept DWORD values; a value stored as a string, such
                // as "1", gives null and so the default.
                schoolUpdateDisabled = key.GetValue("UpdaterSchoolFeedDisabled") as int?;
                interval = key.GetValue("UpdaterIntervalMinutes") as int?;
                enabled = key.GetValue("UpdaterEnabled") as int?;
                policy = key.GetValue("UpdaterInstallPolicy") as string;
                publishers = key.GetValue("UpdaterExpectedPublishers") as string;
                examUsers = key.GetValue("UpdaterExamUserNames") as string;
                examFlag = key.GetValue("UpdaterExamFlagFile") as string;
            }
        }
        catch { /* Defaults greifen */ }

        var defaults = new UpdaterConfig();
        // Only https feed URLs are accepted. An interval of 0 or less falls back to the default,
        // and any nonzero Enabled value means true. The policy name is parsed without regard to
        // case, and lists that are empty after splitting fall back to the defaults.
        var config = new UpdaterConfig
        {
            FeedUrl = feedUrl is not null && feedUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? feedUrl
                : defaults.FeedUrl,
            SchoolServerFeedUrl = BuildSchoolServerFeedUrl(schoolServerIp, schoolUpdateDisabled),
            IntervalMinutes = interval is > 0 ? interval.Value : defaults.IntervalMinutes,
            Enabled = enabled is null ? defaults.Enabled : enabled != 0,
            InstallPolicy = Enum.TryParse<InstallPolicy>(policy, true, out var parsed) ? parsed : defaults.InstallPolicy,
            ExpectedPublishers = ParseList(publishers) ?? defaults.ExpectedPublishers,
            ExamUserNames = ParseList(examUsers) ?? defaults.ExamUserNames,
            ExamFlagFile = string.IsNullOrWhiteSpace(examFlag) ? defaults.ExamFlagFile : examFlag
        };

        // Der öffentliche Feed ist nur im Master-Modus zugelassen.
        config.PublicFeedAllowed = ControlMachineRole.IsMseMaster();
        return config;
    }

    /// <summary>Wo der eigene Schulserver Aktualisierungen bereitstellt: per HTTP auf Port 7892,
    /// Host aus dem Wert IP. Fehlt der Wert, ist er lokal oder ist der Abruf abgeschaltet,
    /// entfällt der Abruf.</summary>
    private static string? BuildSchoolServerFeedUrl(string? serverIp, int? disabled)
    {
        // Any nonzero disabled flag turns off the school feed; a missing value or 0 leaves it on.
        if (disabled is not (null or 0)) return null;
        if (string.IsNullOrWhiteSpace(serverIp)) return null;
        var host = serverIp.Trim();
        if (host is "127.0.0.1" or "localhost" or "::1") return null;
        if (host.Contains(':') && !host.StartsWith('[')) host = "[" + host + "]";
        return "http://" + host + ":7892/updates.json";
    }

    private static IReadOnlyList<string>? ParseList(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Both ';' and ',' are separators, and entries are trimmed, with empty ones dropped.
        var parts = value.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 0 ? null : parts;
    }
}
