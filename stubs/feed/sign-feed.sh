#!/usr/bin/env bash
# Stand-in für den Update-Server des Herausgebers: signiert einen Feed-Payload als SignedFeed
# (RSA PKCS#1 SHA-256, Base64; keyId = SHA-256 des SubjectPublicKeyInfo) mit einem Wegwerf-Schlüssel.
# Aufruf: sign-feed.sh PAYLOAD.json SCHLÜSSELORDNER AUSGABE.json
# Im Schlüsselordner entstehen feed-key.pem (privat, nur wenn er fehlt) und feed-public.pem für FeedKeys.
set -euo pipefail
payload=$1 keys=$2 out=$3
mkdir -p "$keys"
[ -f "$keys/feed-key.pem" ] || openssl genrsa -out "$keys/feed-key.pem" 2048 2>/dev/null
openssl pkey -in "$keys/feed-key.pem" -pubout -out "$keys/feed-public.pem"
keyid=$(openssl pkey -in "$keys/feed-key.pem" -pubout -outform DER | sha256sum | cut -d' ' -f1)
signature=$(openssl dgst -sha256 -sign "$keys/feed-key.pem" "$payload" | base64 -w0)
python3 -c 'import json, sys
print(json.dumps({"payload": open(sys.argv[1], encoding="utf-8", newline="").read(), "signature": sys.argv[2], "keyId": sys.argv[3]}))' \
  "$payload" "$signature" "$keyid" > "$out"
