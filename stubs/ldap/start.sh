#!/usr/bin/env bash
# Directory stand-in: starts Debian's slapd on loopback with a fresh database from data.ldif and a
# new self-signed certificate, plain LDAP on port 10389 and LDAPS on 10636 (as in src/App.config).
# Clients trust the certificate with LDAPTLS_CACERT=<this folder>/run/cert.pem.
set -e
dir=$(cd "$(dirname "$0")" && pwd)
run=$dir/run

# Stops the slapd that this script started before.
if [ -f "$run/slapd.pid" ]; then
    pid=$(cat "$run/slapd.pid")
    kill "$pid" 2>/dev/null || true
    while kill -0 "$pid" 2>/dev/null; do sleep 0.1; done
fi
rm -rf "$run"
mkdir -p "$run/db"

openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,DNS:$(hostname),IP:127.0.0.1" \
    -keyout "$run/key.pem" -out "$run/cert.pem" 2>/dev/null
sed "s|@DIR@|$dir|g" "$dir/slapd.conf" > "$run/slapd.conf"
slapadd -q -f "$run/slapd.conf" -l "$dir/data.ldif"
slapd -f "$run/slapd.conf" -h "ldap://127.0.0.1:10389/ ldaps://127.0.0.1:10636/"

for i in $(seq 50); do
    (echo > /dev/tcp/127.0.0.1/10636) 2>/dev/null && exit 0
    sleep 0.2
done
echo "slapd did not answer on 127.0.0.1:10636" >&2
exit 1
