#!/usr/bin/env bash
# Points this machine at the stand-in game server: makes a local CA and a certificate for
# game.example, preview.example and discord.com in certs/ (kept out of git), trusts the CA
# system-wide (with ca-certificates-mono that reaches Mono's store too) and maps the three names
# to 127.0.0.1 in /etc/hosts. Run as root; safe to run twice.
set -eu
cd "$(dirname "$0")"
mkdir -p certs
if [ ! -f certs/server.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ZenvaRen stand-in CA" \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign \
    -keyout certs/ca.key -out certs/ca.pem 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=game.example" -keyout certs/server.key -out certs/server.csr 2>/dev/null
  printf 'subjectAltName=DNS:game.example,DNS:preview.example,DNS:discord.com\nextendedKeyUsage=serverAuth\n' > certs/server.ext
  openssl x509 -req -in certs/server.csr -CA certs/ca.pem -CAkey certs/ca.key -CAcreateserial -days 825 \
    -extfile certs/server.ext -out certs/server.pem 2>/dev/null
fi
cp certs/ca.pem /usr/local/share/ca-certificates/zenvaren-stand-in.crt
update-ca-certificates >/dev/null
# Mono keeps its own store; its update hook does not always pick up a replaced CA.
if command -v cert-sync >/dev/null; then cert-sync --quiet /etc/ssl/certs/ca-certificates.crt; fi
for name in game.example preview.example discord.com; do
  grep -Eq "^127\.0\.0\.1[[:space:]].*\b$name\b" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done
