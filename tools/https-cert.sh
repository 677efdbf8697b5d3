#!/bin/bash
# Makes one localhost certificate for Mono's HttpListener, the one of port 1235, for each port given
# (1235 by default): ~/.config/.mono/httplistener/N.cer and N.pvk, and adds it to Mono's user Trust stores
# (cert-sync: the legacy store that certmgr writes, and the one of Mono's BTLS, which checks
# the https calls), so that XmlSigner's own https client call to https://localhost:1235/ is trusted.
set -e
dir="$HOME/.config/.mono/httplistener"
mkdir -p "$dir"
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
# one certificate for all ports, the one of 1235: cert-sync makes the trust list the one it is given,
# and in BTLS's store every CN=localhost certificate has the same file name; a certificate already made
# is kept: the trust stores would not take a second one of the same name. Mono's TLS (BTLS) refuses a key
# whose private exponent, exponents or coefficient is shorter than its length (it keeps a leading zero byte):
# such a key is made anew, or replaced by the one of 1235, else every https connection is reset
full_key() {
    openssl rsa -inform PVK -in "$1" -text -noout 2>/dev/null | awk '/^[a-z]/ { name = $1 }
        /^    / { gsub(/[ :]/, ""); bytes[name] += length($0) / 2 }
        END { exit !(bytes["privateExponent:"] >= 256 && bytes["exponent1:"] >= 128 && bytes["exponent2:"] >= 128 && bytes["coefficient:"] >= 128) }'
}
while [ ! -f "$dir/1235.cer" ] || ! full_key "$dir/1235.pvk"; do
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
        -addext subjectAltName=DNS:localhost,IP:127.0.0.1 \
        -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
    openssl x509 -in "$tmp/cert.pem" -outform DER -out "$dir/1235.cer"
    openssl rsa -in "$tmp/key.pem" -outform PVK -pvk-none -out "$dir/1235.pvk" 2>/dev/null
done
for port in "${@:-1235}"; do
    # a port that has its certificate keeps it, if Mono can load its key
    if [ ! -f "$dir/$port.cer" ] || ! full_key "$dir/$port.pvk"; then
        cp "$dir/1235.cer" "$dir/$port.cer"
        cp "$dir/1235.pvk" "$dir/$port.pvk"
    fi
done
openssl x509 -inform DER -in "$dir/1235.cer" -out "$tmp/cert.pem"
# twice: where a certificate of the same name is replaced, BTLS's store loses both in the first run
cert-sync --user "$tmp/cert.pem" >/dev/null
cert-sync --user "$tmp/cert.pem" >/dev/null
