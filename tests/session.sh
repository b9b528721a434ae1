#!/usr/bin/env bash
# Runs inside dbus-run-session (see run.sh): starts the local servers, runs the tests, stops them.
set -euo pipefail
work=$(mktemp -d)
pids=()
cleanup() {
  for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done
  rm -rf "$work"
}
trap cleanup EXIT

# Secret Service for SecretStore.Default: gnome-keyring with a throwaway login keyring, unlocked;
# it ends with the D-Bus session.
mkdir -p "$work/keyring"
eval "$(printf 'test' | XDG_DATA_HOME="$work/keyring" gnome-keyring-daemon --unlock --components=secrets)"

dotnet test Welnovo.slnx --no-restore "$@"
