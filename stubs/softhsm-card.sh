#!/bin/sh
# softhsm-card.sh - the e-signature card these machines lack, as a real PKCS#11 token in software.
#
# Usage: softhsm-card.sh DIR LABEL PIN
#
# Makes, in DIR, a SoftHSM2 configuration of its own (DIR/softhsm2.conf with tokendir DIR/tokens,
# so runs stay apart from the system's tokens and from each other), initialises a token labelled
# LABEL with user PIN PIN (SO PIN: $SO_PIN, default PIN), and puts on it what a Turkish
# e-signature card holds: an RSA 2048 private key and its self-signed certificate (valid from now,
# subject CN=<name>, serialNumber=<11 digits>, keyUsage digitalSignature,nonRepudiation), both
# under CKA_ID 01. The plain key files are removed afterwards; only the token keeps the key.
#
# Optional environment: CARD_CN (default "Test Imzaci"), CARD_SERIAL (default 12345678901),
# SO_PIN (default PIN), SOFTHSM_MODULE (default /usr/lib/softhsm/libsofthsm2.so).
#
# DIR/tokens is emptied first, so running it again gives a fresh card.
# Progress goes to stderr; stdout gets a single line, the last one:
#   export SOFTHSM2_CONF=DIR/softhsm2.conf
# so `eval "$(stubs/softhsm-card.sh /tmp/card TESTCARD 1234)"` points the shell at the token.
# Then e.g. in VelriTia.exe.config: Pkcs11LibraryPath=/usr/lib/softhsm/libsofthsm2.so,
# Pkcs11TokenLabel=LABEL.
set -eu

if [ $# -ne 3 ]; then
    echo "usage: $0 DIR LABEL PIN" >&2
    exit 2
fi
DIR=$1 LABEL=$2 PIN=$3
SO_PIN=${SO_PIN:-$PIN}
CARD_CN=${CARD_CN:-Test Imzaci}
CARD_SERIAL=${CARD_SERIAL:-12345678901}
MODULE=${SOFTHSM_MODULE:-/usr/lib/softhsm/libsofthsm2.so}

# SoftHSM2 accepts PINs of 4 to 255 characters.
for p in "$PIN" "$SO_PIN"; do
    if [ ${#p} -lt 4 ] || [ ${#p} -gt 255 ]; then
        echo "$0: PIN and SO PIN must be 4 to 255 characters (SoftHSM2's limits)" >&2
        exit 2
    fi
done
case $CARD_SERIAL in
    [0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]) ;;
    *) echo "$0: CARD_SERIAL must be 11 digits" >&2; exit 2 ;;
esac
for tool in softhsm2-util pkcs11-tool openssl; do
    command -v "$tool" >/dev/null || { echo "$0: $tool not found" >&2; exit 1; }
done
[ -f "$MODULE" ] || { echo "$0: PKCS#11 module $MODULE not found (apt install softhsm2)" >&2; exit 1; }

mkdir -p "$DIR"
DIR=$(cd "$DIR" && pwd)
rm -rf "$DIR/tokens"
mkdir -p "$DIR/tokens"
chmod 700 "$DIR/tokens"
cat > "$DIR/softhsm2.conf" <<CONF
# SoftHSM2 configuration made by softhsm-card.sh (a private test card).
directories.tokendir = $DIR/tokens
objectstore.backend = file
log.level = ERROR
slots.removable = false
slots.mechanisms = ALL
library.reset_on_fork = false
CONF
SOFTHSM2_CONF=$DIR/softhsm2.conf
export SOFTHSM2_CONF

softhsm2-util --init-token --free --label "$LABEL" --so-pin "$SO_PIN" --pin "$PIN" >&2

WORK=$(mktemp -d "$DIR/.keys.XXXXXX")
trap 'rm -rf "$WORK"' EXIT INT TERM
umask 077
openssl genpkey -quiet -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$WORK/key.pem"
openssl req -x509 -key "$WORK/key.pem" -sha256 -days 730 -out "$WORK/cert.pem" \
    -subj "/CN=$CARD_CN/serialNumber=$CARD_SERIAL" \
    -addext "basicConstraints=critical,CA:FALSE" \
    -addext "keyUsage=critical,digitalSignature,nonRepudiation" >&2
openssl pkcs8 -topk8 -nocrypt -in "$WORK/key.pem" -outform DER -out "$WORK/key.der"
openssl x509 -in "$WORK/cert.pem" -outform DER -out "$WORK/cert.der"

p11() { pkcs11-tool --module "$MODULE" --token-label "$LABEL" --login --pin "$PIN" "$@" >&2; }
p11 --write-object "$WORK/key.der" --type privkey --id 01 --label "$CARD_CN" --usage-sign
p11 --write-object "$WORK/cert.der" --type cert --id 01 --label "$CARD_CN"

rm -rf "$WORK"
trap - EXIT INT TERM
echo "softhsm-card.sh: token '$LABEL' ready in $DIR (key and certificate under id 01)" >&2
echo "export SOFTHSM2_CONF=$DIR/softhsm2.conf"
