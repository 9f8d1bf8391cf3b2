#!/usr/bin/env bash
# Stand-in: baut das schlichte JaldaLia-MSI (JaldaLia.wxs) mit wixl und signiert es, wenn ein
# Herausgeber genannt ist, mit osslsigncode und einem Wegwerf-Zertifikat (openssl, O = Herausgeber).
# Aufruf: [INSTALLIERBAR=0] build-msi.sh VERSION AUSGABE.msi [HERAUSGEBER]
set -euo pipefail
version=$1 out=$(realpath -m "$2") publisher=${3:-}
here=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT

for f in JaldaLiaService.exe JaldaLia.exe JaldaLiaClient.exe; do echo "Platzhalter $f $version" > "$work/$f"; done
(cd "$work" && wixl -a x64 -D Version="$version" -D Installierbar="${INSTALLIERBAR:-1}" -o "$work/unsigned.msi" "$here/JaldaLia.wxs")

if [ -z "$publisher" ]; then
  mv "$work/unsigned.msi" "$out"
  exit 0
fi
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/C=DE/O=$publisher/CN=$publisher" \
  -addext "extendedKeyUsage=codeSigning" -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
osslsigncode sign -certs "$work/cert.pem" -key "$work/key.pem" -h sha256 \
  -in "$work/unsigned.msi" -out "$out" >/dev/null
