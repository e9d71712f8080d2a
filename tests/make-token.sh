#!/usr/bin/env bash
# Makes the demo token that the tests and the README's example read: DIR/softhsm2.conf with the
# token folder inside DIR, and a token "demo" (user PIN 1234) holding two RSA key pairs with their
# certificates (IDs 01 and 02) and a third certificate (ID 03) whose key is not on the token.
# The DER certificates and PEM keys stay in DIR, so the tests can compare what the library reads.
set -euo pipefail
dir=$(realpath "${1:?usage: make-token.sh DIR}")
module=/usr/lib/softhsm/libsofthsm2.so
mkdir -p "$dir/tokens"
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$dir" > "$dir/softhsm2.conf"
export SOFTHSM2_CONF="$dir/softhsm2.conf"
softhsm2-util --init-token --free --label demo --so-pin 5678 --pin 1234 > /dev/null
for n in 1 2 3; do
    openssl req -x509 -newkey rsa:2048 -nodes -subj "/CN=demo$n" -days 3650 \
        -keyout "$dir/key$n.pem" -out "$dir/cert$n.pem" 2> /dev/null
    openssl x509 -in "$dir/cert$n.pem" -outform DER -out "$dir/cert$n.der"
    # The third key stays off the token, so certificate 03 has no private key to match.
    if [ "$n" != 3 ]; then
        softhsm2-util --import "$dir/key$n.pem" --token demo --label "key$n" --id "0$n" --pin 1234 > /dev/null
    fi
    pkcs11-tool --module "$module" --token-label demo --login --pin 1234 \
        --write-object "$dir/cert$n.der" --type cert --id "0$n" --label "cert$n" > /dev/null
done
