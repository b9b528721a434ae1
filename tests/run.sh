#!/usr/bin/env bash
# The README's test command: installs what the tests need (Debian packages), then runs
# tests/session.sh inside a private D-Bus session, which starts the local servers, runs
# `dotnet test` and stops them again.
set -euo pipefail
cd "$(dirname "$0")/.."
need="openssh-client openssh-server dbus gnome-keyring libsecret-tools python3-pyftpdlib libfontconfig1"
missing=""
for p in $need; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
dotnet restore Welnovo.slnx
exec dbus-run-session -- bash tests/session.sh "$@"
