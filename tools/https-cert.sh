#!/bin/bash
# Makes a localhost certificate for Mono's HttpListener on each port given (1235 by default):
# ~/.config/.mono/httplistener/N.cer and N.pvk, and adds it to Mono's user Trust stores
# (cert-sync: the legacy store that certmgr writes, and the one of Mono's BTLS, which checks
# the https calls), so that XmlSigner's own https client call to https://localhost:1235/ is trusted.
set -e
dir="$HOME/.config/.mono/httplistener"
mkdir -p "$dir"
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
for port in "${@:-1235}"; do
    # a certificate already made is kept: the trust stores would not take a second one of the same name
    if [ ! -f "$dir/$port.cer" ] || [ ! -f "$dir/$port.pvk" ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
            -addext subjectAltName=DNS:localhost,IP:127.0.0.1 \
            -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
        openssl x509 -in "$tmp/cert.pem" -outform DER -out "$dir/$port.cer"
        openssl rsa -in "$tmp/key.pem" -outform PVK -pvk-none -out "$dir/$port.pvk" 2>/dev/null
    fi
    openssl x509 -inform DER -in "$dir/$port.cer" -out "$tmp/cert.pem"
    cert-sync --user "$tmp/cert.pem" >/dev/null
done
