#!/usr/bin/env bash
# Starts or stops the stand-in for the update server (server.py) on 127.0.0.1:443.
#   update-server.sh start [VERSION]   (default version 2026.12.01.1)
#   update-server.sh stop
# start points downloads.example at 127.0.0.1 in /etc/hosts, makes a self-signed certificate for
# it, lets Mono trust it for the current HOME (cert-sync --user), compiles the setup stand-in and
# starts the server in the background. Needs root (port 443, /etc/hosts), openssl and mono.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
state="${FESTPLATTENWARNER_STUB_STATE:-$HOME/.local/share/festplattenwarner-stubs}/update-server"
mkdir -p "$state"

case "${1:-}" in
start)
    grep -q "downloads.example" /etc/hosts || echo "127.0.0.1 downloads.example" >> /etc/hosts
    if [ ! -f "$state/cert.pem" ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=downloads.example" \
            -addext "subjectAltName=DNS:downloads.example" -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
    fi
    cert-sync --quiet --user "$state/cert.pem"
    mcs -nologo -out:"$state/FestplattenwarnerSetup.exe" "$here/FestplattenwarnerSetup.cs"
    "$0" stop
    python3 "$here/server.py" "$state/cert.pem" "$state/key.pem" "$state/FestplattenwarnerSetup.exe" "${2:-2026.12.01.1}" 2>>"$state/server.log" &
    echo $! > "$state/server.pid"
    for _ in $(seq 50); do
        (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && exit 0
        sleep 0.1
    done
    echo "update server did not start, see $state/server.log" >&2
    exit 1
    ;;
stop)
    if [ -f "$state/server.pid" ]; then
        kill "$(cat "$state/server.pid")" 2>/dev/null || true
        rm -f "$state/server.pid"
    fi
    ;;
*)
    echo "usage: $0 start [VERSION] | stop" >&2
    exit 2
    ;;
esac
