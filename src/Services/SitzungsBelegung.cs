namespace BelveLix.Services;

/// <summary>
/// Die reine Entscheidungslogik zur Belegung, ohne Dienst-Host prüfbar.
/// </summary>
internal static class SitzungsBelegung
{
    /// <summary>WTS_CONNECTSTATE_CLASS.</summary>
    internal const int Aktiv = 0, Verbunden = 1, Verbindungsaufbau = 2, Spiegelung = 3, Getrennt = 4;

    /// <summary>
    /// NameGelesen says whether Name was already read with the session; otherwise the name is
    /// fetched through the token callback.
    /// </summary>
    internal readonly record struct Sitzung(int Id, int Zustand, bool NameGelesen, string? Name);

    /// <summary>Wer belegt den Raum? Berücksichtigt werden Sitzungen, die aktiv, verbunden,
    /// im Verbindungsaufbau, gespiegelt oder getrennt sind. Ist kein Name lesbar, wird die
    /// Sitzung mit ihrer Nummer geführt. Der Konsolen-Nutzer kommt zusätzlich hinzu.</summary>
    internal static List<string> Angemeldete(IEnumerable<Sitzung> sitzungen, Func<int, string?> nameAusToken,
        string? konsolenNutzer)
    {
        var nutzer = new List<string>();
        foreach (var sitzung in sitzungen)
        {
            // Only the five listed states count as occupied.
            if (sitzung.Zustand is not (Aktiv or Verbunden or Verbindungsaufbau or Spiegelung or Getrennt))
                continue; // Leerlauf, Abmelden, Zurückholen: kein belegter Nutzer

            // If the name was already read and is empty, the session is dropped instead of being
            // listed by number.
            if (sitzung.NameGelesen)
            {
                // Der Name liegt schon in der Sitzung vor.
                if (!string.IsNullOrEmpty(sitzung.Name)) Ergaenze(nutzer, sitzung.Name);
                continue;
            }

            string? name = null;
            // An exception from the callback is treated like an unreadable name.
            try { name = nameAusToken(sitzung.Id); } catch (Exception) { /* nicht lesbar: bleibt anonym */ }

            // Eine Sitzung ohne lesbaren Account bleibt als belegt sichtbar.
            Ergaenze(nutzer, string.IsNullOrEmpty(name) ? $"Sitzung {sitzung.Id} (Name nicht lesbar)" : name);
        }
        // Konsolen-Nutzer zusätzlich, ohne Doppelung.
        if (!string.IsNullOrEmpty(konsolenNutzer)) Ergaenze(nutzer, konsolenNutzer);
        // Session order is kept and the console user comes last. Duplicates are dropped ignoring
        // case, and the first spelling wins.
        return nutzer;
    }

    /// <summary>„DOMAENE\Benutzer" → „Benutzer". Ohne Domänenteil bleibt der Name unverändert.</summary>
    internal static string OhneDomaene(string konto)
    {
        var i = konto.IndexOf('\\');
        return i < 0 || i >= konto.Length - 1 ? konto : konto[(i + 1)..];
    }

    private static void Ergaenze(List<string> nutzer, string name)
    {
        if (!nutzer.Contains(name, StringComparer.OrdinalIgnoreCase)) nutzer.Add(name);
    }
}
