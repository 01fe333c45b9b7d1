#!/usr/bin/env bash
# ./run.sh test   installs what is missing, builds, starts the stand-in server, runs every test, stops it.
# ./run.sh start  builds, starts the stand-in server and the iikoFront stand-in on the built plug-in folder.
set -euo pipefail
cd "$(dirname "$0")"
CERT_DIR=/etc/talnomex-dev

install() {
  if ! command -v mono >/dev/null || ! dpkg -s ca-certificates-mono >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete ca-certificates-mono >/dev/null
  fi
  if [ ! -f "$CERT_DIR/localhost.key" ]; then
    mkdir -p "$CERT_DIR"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
      -addext "subjectAltName=DNS:localhost,DNS:updates.example,IP:127.0.0.1" \
      -keyout "$CERT_DIR/localhost.key" -out "$CERT_DIR/localhost.crt" 2>/dev/null
  fi
  if ! cmp -s "$CERT_DIR/localhost.crt" /usr/local/share/ca-certificates/talnomex-dev.crt; then
    cp "$CERT_DIR/localhost.crt" /usr/local/share/ca-certificates/talnomex-dev.crt
    update-ca-certificates >/dev/null
  fi
  grep -q 'updates\.example' /etc/hosts || echo "127.0.0.1 updates.example" >> /etc/hosts
}

# start_backend DATA_FILE UPDATES_DIR: runs the stand-in server in the background until this script exits.
start_backend() {
  dotnet out/TalnomexBackend/TalnomexBackend.dll --data "$1" --updates "$2" \
    --cert "$CERT_DIR/localhost.crt" --key "$CERT_DIR/localhost.key" &
  BACKEND_PID=$!
  trap 'kill $BACKEND_PID 2>/dev/null || true' EXIT
  for _ in $(seq 60); do
    kill -0 "$BACKEND_PID" 2>/dev/null || break
    curl -s -o /dev/null https://localhost/ && return 0
    sleep 0.5
  done
  echo "the stand-in server did not start" >&2
  exit 1
}

case "${1:-}" in
  test)
    install
    dotnet build Talnomex.slnx -v q -nologo
    work=$(mktemp -d)
    cp stubs/TalnomexBackend/data.json "$work/data.json"
    mkdir "$work/updates"
    start_backend "$work/data.json" "$work/updates" > "$work/backend.log"
    TALNOMEX_UPDATES="$work/updates" dotnet test tests/Talnomex.Tests/Talnomex.Tests.csproj --no-build
    ;;
  start)
    install
    dotnet build Talnomex.slnx -v q -nologo
    mkdir -p out/updates
    start_backend stubs/TalnomexBackend/data.json out/updates
    mono out/IikoFront/IikoFront.exe out/Plugins/Talnomex
    ;;
  *)
    echo "usage: $0 test|start" >&2
    exit 2
    ;;
esac
