#!/usr/bin/env bash
# Startet BelveLix unter Wine wie auf einem Schulrechner, mit den Stand-ins aus stubs/:
# JaldaLia 1.0.0 installiert, Produktdienst-Stand-in, Schulserver (HTTP, 127.0.0.2:7892) und
# öffentlicher Feed (HTTPS, localhost:8443), beide mit signiertem Feed für JaldaLia 2.0.0.
set -euo pipefail
cd "$(dirname "$0")"
rid=win-x64
[ "$(uname -m)" = aarch64 ] && rid=win-arm64
export WINEPREFIX="$PWD/.wine" WINEDEBUG=-all
run="$PWD/.wine-start"
app="$WINEPREFIX/drive_c/Program Files/JaldaLia"
publisher="Example Vendor Ltd"
# Jeder Start beginnt mit einem frischen Rechner.
rm -rf "$WINEPREFIX" "$run"
mkdir -p "$run/schulserver" "$run/oeffentlich"
wine wineboot --init >/dev/null 2>&1

echo "== BelveLix nach C:\\Program Files\\JaldaLia"
dotnet publish src -c Release -r "$rid" --self-contained -o "$app" -nologo -v q

echo "== Stand-in-MSIs 1.0.0 und 2.0.0 (signiert: $publisher); 1.0.0 wird installiert"
stubs/jaldalia/build-msi.sh 1.0.0 "$run/JaldaLia-1.0.0.msi" "$publisher"
stubs/jaldalia/build-msi.sh 2.0.0 "$run/JaldaLia-2.0.0.msi" "$publisher"
wine msiexec /i "$(winepath -w "$run/JaldaLia-1.0.0.msi")" /qn /norestart REBOOT=ReallySuppress
# Produktdienst-Stand-in; erst ein neuer wineserver führt ihn in der Dienstliste.
wine sc create JaldaLiaService binPath= 'C:\windows\system32\spoolsv.exe' >/dev/null
wineserver -w

echo "== Signierte Feeds für 2.0.0, Feed-Schlüssel nach FeedKeys"
sha=$(sha256sum "$run/JaldaLia-2.0.0.msi" | cut -d' ' -f1)
for ziel in "schulserver http://127.0.0.2:7892" "oeffentlich https://localhost:8443"; do
  set -- $ziel
  cp "$run/JaldaLia-2.0.0.msi" "$run/$1/"
  printf '{"product":"JaldaLia","version":"2.0.0","msiUrl":"%s/JaldaLia-2.0.0.msi","sha256":"%s","publishedAt":"%s","allowedPublishers":["%s"]}' \
    "$2" "$sha" "$(date -u +%FT%TZ)" "$publisher" > "$run/$1/payload.json"
  stubs/feed/sign-feed.sh "$run/$1/payload.json" "$run/keys" "$run/$1/updates.json"
done
mkdir -p "$app/FeedKeys"
cp "$run/keys/feed-public.pem" "$app/FeedKeys/"

echo "== Einstellungen unter HKLM\\SOFTWARE\\JaldaLia"
reg() { wine reg add 'HKLM\SOFTWARE\JaldaLia' /v "$1" /t "$2" /d "$3" /f /reg:64 >/dev/null; }
reg IP REG_SZ 127.0.0.2
reg UpdaterFeedUrl REG_SZ https://localhost:8443/updates.json
reg UpdaterInstallPolicy REG_SZ Anytime
reg MseMaster REG_DWORD 1

echo "== Stand-in-Server"
python3 stubs/feed/serve.py "$run/schulserver" 127.0.0.2 7892 & schule=$!
python3 stubs/feed/serve.py "$run/oeffentlich" localhost 8443 --tls "$run/tls" & oeffentlich=$!
trap 'kill $schule $oeffentlich 2>/dev/null' EXIT
until [ -f "$run/tls/server.crt" ]; do sleep 0.2; done
cp "$run/tls/ca.crt" /usr/local/share/ca-certificates/belvelix-stand-in.crt
update-ca-certificates >/dev/null 2>&1
echo "   Schulserver anhalten (dann kommt 2.0.0 über den öffentlichen Feed): kill $schule"

echo "== BelveLix läuft (Strg+C beendet); Status: wine reg query HKLM\\SOFTWARE\\JaldaLia\\UpdaterStatus /reg:64"
cd "$app"
# Wine gibt die Konsole in Windows-1252 aus.
wine BelveLix.exe 2>&1 | perl -MEncode -pe 'BEGIN { $| = 1 } $_ = encode("UTF-8", decode("cp1252", $_))'
