#!/usr/bin/env bash
# Stand-in for the FenraRio site (https://fenrario.example), run as root.
# start.sh FOLDER: makes a self-signed certificate for fenrario.example (once), has the machine
# and Mono trust it, points fenrario.example at 127.0.0.1 in /etc/hosts and serves FOLDER on
# 127.0.0.1:443 in the background. start.sh stop: stops the server.
set -e
state=/tmp/fenrario-site
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$state"

if [ -f "$state/server.pid" ]; then
    kill "$(cat "$state/server.pid")" 2>/dev/null || true
    rm -f "$state/server.pid"
fi
[ "$1" = stop ] && exit 0
root=$(cd "${1:?usage: start.sh FOLDER | stop}" && pwd)

if [ ! -f "$state/fenrario.example.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=fenrario.example" \
        -addext "subjectAltName=DNS:fenrario.example" \
        -keyout "$state/fenrario.example.key" -out "$state/fenrario.example.crt" 2>/dev/null
fi
if ! cmp -s "$state/fenrario.example.crt" /usr/local/share/ca-certificates/fenrario.example.crt; then
    cp "$state/fenrario.example.crt" /usr/local/share/ca-certificates/fenrario.example.crt
    update-ca-certificates >/dev/null
fi
grep -q "^127.0.0.1[[:space:]]\+fenrario.example\b" /etc/hosts || echo "127.0.0.1 fenrario.example" >> /etc/hosts

python3 "$here/server.py" "$root" "$state/fenrario.example.crt" "$state/fenrario.example.key" >"$state/server.log" 2>&1 &
echo $! > "$state/server.pid"
for i in $(seq 50); do
    (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && exit 0
    sleep 0.1
done
echo "the site stand-in did not start; see $state/server.log" >&2
exit 1
