#!/usr/bin/env bash
# Makes the localhost certificate that the cloud API stand-in serves (stubs/cert/, not tracked) and
# adds it to this machine's trust: the system store, and Mono's through cert-sync when Mono is there.
# Needs root; installs openssl and ca-certificates when they are missing.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
    apt-get update -q && apt-get install -y -q openssl ca-certificates
fi
if [ ! -f cert/localhost.crt ]; then
    mkdir -p cert
    openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj /CN=localhost \
        -addext subjectAltName=DNS:localhost,IP:127.0.0.1,IP:::1 \
        -keyout cert/localhost.key -out cert/localhost.crt 2>/dev/null
fi
cp cert/localhost.crt /usr/local/share/ca-certificates/belmeren-stand-in.crt
update-ca-certificates >/dev/null
if command -v cert-sync >/dev/null; then
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
