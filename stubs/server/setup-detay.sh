#!/bin/sh
# Prepares this machine (Debian, run as root) for the Detay stand-in at https://signing-portal.example:
# a self-signed certificate for the name, the name pointed at 127.0.0.1, and the certificate trusted
# by the system (curl, OpenSSL) and by Mono (cert-sync). Safe to run again; an existing certificate is kept.
# Usage: sudo sh setup-detay.sh [certificate folder, default: certs/ beside this script]
set -eu
HOST=signing-portal.example
DIR=${1:-$(cd "$(dirname "$0")" && pwd)/certs}
CRT="$DIR/$HOST.crt"
KEY="$DIR/$HOST.key"

[ "$(id -u)" -eq 0 ] || { echo "run as root" >&2; exit 1; }
mkdir -p "$DIR"
if [ ! -s "$CRT" ] || [ ! -s "$KEY" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 825 \
        -keyout "$KEY" -out "$CRT" -subj "/CN=$HOST" \
        -addext "subjectAltName=DNS:$HOST" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
        -addext "extendedKeyUsage=serverAuth"
    chmod 600 "$KEY"
    echo "made $CRT"
else
    echo "keeping $CRT"
fi

# Append (not sed -i): /etc/hosts is often a bind mount in containers.
if ! grep -Eq "^[[:space:]]*127\.0\.0\.1[[:space:]]+([^#]*[[:space:]])?$HOST([[:space:]]|\$)" /etc/hosts; then
    echo "127.0.0.1 $HOST" >> /etc/hosts
    echo "added $HOST to /etc/hosts"
fi

cp "$CRT" "/usr/local/share/ca-certificates/$HOST.crt"
update-ca-certificates
cert-sync /etc/ssl/certs/ca-certificates.crt

echo "Start the stand-in with: python3 server.py --cert $CRT --key $KEY"
