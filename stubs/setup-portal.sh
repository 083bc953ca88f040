#!/usr/bin/env bash
# Stand-in for the game's portal, patch and guard servers, used only on development/CI machines.
# Sets up and (re)starts the stand-in: a local CA trusted by the system and by Mono, a server
# certificate for the four host names, /etc/hosts entries, and the server itself in the
# background. Run as root, from any folder; running it again does no harm.
# Env: STUB_STATE (state folder, default stubs/portal/state), STUB_DATA (data folder, default
# stubs/portal/data), STUB_WAIT (seconds to wait for the server, default 60).
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
PORTAL="$HERE/portal"
export STUB_STATE="${STUB_STATE:-$PORTAL/state}"
mkdir -p "$STUB_STATE"
STUB_STATE="$(cd "$STUB_STATE" && pwd)"
CERTS="$STUB_STATE/certs"
HOSTS="portal.example game-portal.example launcher.example launcher-host.example"
SYSTEM_CA=/usr/local/share/ca-certificates/rallalio-stub-ca.crt

say() { echo "setup-portal: $*"; }

# 1. Local CA (made once) and the server certificate signed by it.
mkdir -p "$CERTS"
chmod 755 "$CERTS"
if [ ! -s "$CERTS/ca.crt" ] || [ ! -s "$CERTS/ca.key" ]; then
    say "making the local CA"
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
        -subj "/CN=RallaLio stub CA (development only)" \
        -keyout "$CERTS/ca.key" -out "$CERTS/ca.crt" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    rm -f "$CERTS/server.crt"
fi
server_ok() {
    [ -s "$CERTS/server.crt" ] && [ -s "$CERTS/server.key" ] || return 1
    openssl verify -CAfile "$CERTS/ca.crt" "$CERTS/server.crt" >/dev/null 2>&1 || return 1
    openssl x509 -in "$CERTS/server.crt" -noout -checkend 604800 >/dev/null 2>&1 || return 1
    local h
    for h in $HOSTS; do
        openssl x509 -in "$CERTS/server.crt" -noout -ext subjectAltName 2>/dev/null | grep -q "DNS:$h\b" || return 1
    done
}
if ! server_ok; then
    say "making the server certificate"
    SAN="$(for h in $HOSTS; do printf 'DNS:%s,' "$h"; done)IP:127.0.0.1"
    EXT="$(mktemp)"
    printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "$SAN" > "$EXT"
    openssl req -newkey rsa:2048 -nodes -sha256 -subj "/CN=portal.example" \
        -keyout "$CERTS/server.key" -out "$CERTS/server.csr" 2>/dev/null
    openssl x509 -req -sha256 -days 825 -in "$CERTS/server.csr" -CA "$CERTS/ca.crt" -CAkey "$CERTS/ca.key" \
        -set_serial "0x$(openssl rand -hex 16)" -extfile "$EXT" -out "$CERTS/server.crt" 2>/dev/null
    rm -f "$EXT" "$CERTS/server.csr"
    chmod 600 "$CERTS/server.key"
fi

# The CA goes into the system store; ca-certificates-mono's hook copies it into Mono's store.
if ! cmp -s "$CERTS/ca.crt" "$SYSTEM_CA" || ! grep -qF "$(sed -n 2p "$CERTS/ca.crt")" /etc/ssl/certs/ca-certificates.crt 2>/dev/null; then
    say "installing the CA in the system store"
    mkdir -p "$(dirname "$SYSTEM_CA")"
    cp "$CERTS/ca.crt" "$SYSTEM_CA"
    update-ca-certificates >/dev/null 2>&1 || update-ca-certificates
fi
# Mono keeps its own store; sync it in case the hook was missing when the CA was installed.
if command -v cert-sync >/dev/null 2>&1; then
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || say "warning: cert-sync failed"
fi

# 2. Host names to this machine, once.
if ! grep -qE "^127\.0\.0\.1[[:space:]]+portal\.example game-portal\.example launcher\.example launcher-host\.example([[:space:]]|$)" /etc/hosts; then
    say "adding the host names to /etc/hosts"
    echo "127.0.0.1 $HOSTS" >> /etc/hosts
fi

# 3. Build, stop a previous instance, start in the background and wait until it answers.
say "building"
dotnet build "$PORTAL/Portal.csproj" -c Release -nologo -v quiet >"$STUB_STATE/build.log" 2>&1 || { cat "$STUB_STATE/build.log"; exit 1; }
DLL="$PORTAL/bin/Release/net10.0/Portal.dll"

PIDFILE="$STUB_STATE/portal.pid"
if [ -s "$PIDFILE" ]; then
    OLD="$(cat "$PIDFILE")"
    if [ -r "/proc/$OLD/cmdline" ] && tr '\0' ' ' < "/proc/$OLD/cmdline" | grep -q "Portal.dll"; then
        say "stopping the previous server (pid $OLD)"
        kill "$OLD" 2>/dev/null || true
        for _ in $(seq 1 50); do [ -e "/proc/$OLD" ] || break; sleep 0.1; done
        [ -e "/proc/$OLD" ] && kill -9 "$OLD" 2>/dev/null || true
    fi
    rm -f "$PIDFILE"
fi

say "starting the server (log: $STUB_STATE/portal.log)"
nohup dotnet "$DLL" >>"$STUB_STATE/portal.log" 2>&1 < /dev/null &
echo $! > "$PIDFILE"
PID="$(cat "$PIDFILE")"

WAIT="${STUB_WAIT:-60}"
for _ in $(seq 1 $((WAIT * 2))); do
    if curl -sf -o /dev/null --max-time 3 https://portal.example/api/launcher/home; then
        say "ready: https://portal.example (pid $PID)"
        exit 0
    fi
    if ! kill -0 "$PID" 2>/dev/null; then break; fi
    sleep 0.5
done
say "the server did not answer; last lines of $STUB_STATE/portal.log:"
tail -n 30 "$STUB_STATE/portal.log" >&2 || true
exit 1
