#!/usr/bin/env bash
# Runs a command with the launcher's outside servers played by the stand-in (stubs/outside_servers.py):
# starts it on a free loopback port, waits until it answers, runs CMD with http_proxy, https_proxy
# and SSL_CERT_FILE pointing at it, and stops it after. Usage: stubs/with-outside-servers.sh CMD...
# The WoU Box answers at the stand-in's own address and at the last address of the /24 range of this
# machine's first IPv4 address (port 80), which the launcher's automatic search reaches, through the
# proxy, after every other address of the range. The build folder is served
# from a scratch copy, exported as OUTSIDE_SERVERS_BUILD; OUTSIDE_SERVERS_ARGS passes more options
# (--box-only: only the WoU Box answers; --box HOST[:PORT]: the box answers there instead). The
# stand-in's log is exported as OUTSIDE_SERVERS_LOG.
set -u
here=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
cp -a "$here/build" "$work/build"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
boxes=()
if [[ " ${OUTSIDE_SERVERS_ARGS:-} " != *" --box "* ]]; then
  boxes=(--box "127.0.0.1:$port")
  lan_ip=$(hostname -I 2>/dev/null | tr ' ' '\n' | grep -m1 -E '^[0-9]+(\.[0-9]+){3}$')
  [ -n "$lan_ip" ] && boxes+=(--box "${lan_ip%.*}.254")
fi
# shellcheck disable=SC2086
python3 "$here/outside_servers.py" --port "$port" --cert-dir "$work" --build "$work/build" "${boxes[@]}" \
  ${OUTSIDE_SERVERS_ARGS:-} > "$work/outside_servers.log" 2>&1 &
pid=$!
trap 'kill "$pid" 2>/dev/null; wait "$pid" 2>/dev/null; rm -rf "$work"' EXIT
for _ in $(seq 100); do
  curl -s -o /dev/null "http://127.0.0.1:$port/monitor/discover" && break
  kill -0 "$pid" 2>/dev/null || { cat "$work/outside_servers.log"; exit 1; }
  sleep 0.1
done
head -n 1 "$work/outside_servers.log"
export http_proxy="http://127.0.0.1:$port" https_proxy="http://127.0.0.1:$port" SSL_CERT_FILE="$work/cert.pem"
export OUTSIDE_SERVERS_BUILD="$work/build" OUTSIDE_SERVERS_LOG="$work/outside_servers.log"
"$@"
