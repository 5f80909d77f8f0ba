#!/usr/bin/env bash
# Test setup for the stand-in update server (stubs/UpdateServer), run as root; idempotent, starts nothing.
# Points www.ValroVex.example at this machine and makes and trusts a self-signed certificate for it.
set -euo pipefail
name=www.ValroVex.example
crt=/usr/local/share/ca-certificates/$name.crt
key=/etc/ssl/private/$name.key
grep -qi "^127.0.0.1 $name\$" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
if [ ! -f "$crt" ] || [ ! -f "$key" ]; then
  mkdir -p /etc/ssl/private "$(dirname "$crt")"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$name" -addext "subjectAltName=DNS:$name" \
    -keyout "$key" -out "$crt" 2>/dev/null
  chmod 600 "$key"
fi
update-ca-certificates >/dev/null 2>&1
