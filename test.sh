#!/usr/bin/env bash
# Baut BelveLix mit den Tests für Windows und führt die Tests unter Wine aus (frisches Präfix je Lauf).
set -euo pipefail
cd "$(dirname "$0")"
rid=win-x64
[ "$(uname -m)" = aarch64 ] && rid=win-arm64
export WINEPREFIX="$PWD/.wine-tests" WINEDEBUG=-all
rm -rf "$WINEPREFIX"
wine wineboot --init >/dev/null 2>&1

# Die Tests liegen wie der Updater im Produktordner: HealthChecker sucht die Produktdateien neben der Exe.
out="$WINEPREFIX/drive_c/Program Files/JaldaLia"
dotnet publish tests/BelveLix.Tests -c Release -r "$rid" --self-contained -o "$out" -nologo -v q
data="$out/testdata"
mkdir -p "$data/www"
stubs/jaldalia/build-msi.sh 1.0.0 "$data/JaldaLia-1.0.0.msi" "Example Vendor Ltd"
stubs/jaldalia/build-msi.sh 2.0.0 "$data/JaldaLia-2.0.0.msi" "Example Vendor Ltd"
stubs/jaldalia/build-msi.sh 2.0.0 "$data/JaldaLia-unsigniert.msi"
INSTALLIERBAR=0 stubs/jaldalia/build-msi.sh 3.0.0 "$data/JaldaLia-kaputt.msi" "Example Vendor Ltd"

# Stand-in des Produktdienstes und des Schulservers (Adresse wie in Umgebung.cs).
wine sc create JaldaLiaService binPath= 'C:\windows\system32\spoolsv.exe' >/dev/null
wineserver -w  # erst ein neuer wineserver führt den Dienst in der Dienstliste
python3 stubs/feed/serve.py "$data/www" 127.0.0.2 17892 >/dev/null 2>&1 &
server=$!
trap 'kill $server; wineserver -k' EXIT

wine "$out/BelveLix.Tests.exe"
