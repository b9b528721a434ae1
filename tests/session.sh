#!/usr/bin/env bash
# Runs inside dbus-run-session (see run.sh): starts the local servers, runs the tests, stops them.
# Every address, port and credential comes from these variables (loopback defaults); the tests
# read the same ones.
set -euo pipefail
export WELNOVO_HOST="${WELNOVO_HOST:-127.0.0.1}"
export WELNOVO_SSH_PORT="${WELNOVO_SSH_PORT:-2222}"
export WELNOVO_FTP_PORT="${WELNOVO_FTP_PORT:-2121}"
export WELNOVO_S3_PORT="${WELNOVO_S3_PORT:-5055}"
export WELNOVO_USER="${WELNOVO_USER:-welnovo}"
export WELNOVO_PASSWORD="${WELNOVO_PASSWORD:-welnovo-test-pw}"
work=$(mktemp -d)
chmod 755 "$work"
export WELNOVO_SSH_KEY="$work/ssh/id_ed25519"
export WELNOVO_SSH_HOSTKEY="$work/ssh/host_ed25519.pub"
export WELNOVO_FTP_ROOT="$work/ftp"
pids=()
cleanup() {
  for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done
  rm -rf "$work"
}
trap cleanup EXIT INT TERM

wait_port() {
  for _ in $(seq 100); do
    (exec 3<>"/dev/tcp/$WELNOVO_HOST/$1") 2>/dev/null && return 0
    sleep 0.1
  done
  echo "nothing listens on $WELNOVO_HOST:$1" >&2
  return 1
}

# Secret Service for SecretStore.Default: gnome-keyring with a throwaway login keyring, unlocked;
# it ends with the D-Bus session.
mkdir -p "$work/keyring"
eval "$(printf 'test' | XDG_DATA_HOME="$work/keyring" gnome-keyring-daemon --unlock --components=secrets)"

# sshd of its own: a test user with a password and an authorized key, its own host key and config.
# The user's home is a fresh folder for each run.
id "$WELNOVO_USER" >/dev/null 2>&1 || useradd -M -s /bin/bash "$WELNOVO_USER"
echo "$WELNOVO_USER:$WELNOVO_PASSWORD" | chpasswd
pkill -u "$WELNOVO_USER" && sleep 1 || true
usermod -d "$work/home" "$WELNOVO_USER"
mkdir -m 755 "$work/home"
chown "$WELNOVO_USER" "$work/home"
mkdir -p "$work/ssh" /run/sshd
chmod 755 "$work/ssh"
ssh-keygen -q -t ed25519 -N '' -f "$work/ssh/host_ed25519"
ssh-keygen -q -t ed25519 -N '' -C welnovo-test -f "$WELNOVO_SSH_KEY"
cp "$WELNOVO_SSH_KEY.pub" "$work/ssh/authorized_keys"
chmod 644 "$work/ssh/authorized_keys"
cat > "$work/ssh/sshd_config" <<CFG
Port $WELNOVO_SSH_PORT
ListenAddress $WELNOVO_HOST
HostKey $work/ssh/host_ed25519
PidFile $work/ssh/sshd.pid
AuthorizedKeysFile $work/ssh/authorized_keys
StrictModes no
UsePAM no
PasswordAuthentication yes
KbdInteractiveAuthentication no
AllowTcpForwarding yes
Subsystem sftp internal-sftp
CFG
/usr/sbin/sshd -D -f "$work/ssh/sshd_config" -E "$work/ssh/sshd.log" &
pids+=($!)

# ssh-agent holding the test key, for UseAgent.
eval "$(ssh-agent -s -a "$work/agent.sock")" >/dev/null
pids+=("$SSH_AGENT_PID")
ssh-add -q "$WELNOVO_SSH_KEY"

# FTP: Debian's pyftpdlib, one user with write access to a temp root.
mkdir -p "$WELNOVO_FTP_ROOT"
/usr/bin/python3 -m pyftpdlib -i "$WELNOVO_HOST" -p "$WELNOVO_FTP_PORT" -w \
  -u "$WELNOVO_USER" -P "$WELNOVO_PASSWORD" -d "$WELNOVO_FTP_ROOT" >"$work/ftp.log" 2>&1 &
pids+=($!)

# S3: the moto server stands in for an S3-compatible service.
python3 -m moto.server -H "$WELNOVO_HOST" -p "$WELNOVO_S3_PORT" >"$work/s3.log" 2>&1 &
pids+=($!)

wait_port "$WELNOVO_SSH_PORT"
wait_port "$WELNOVO_FTP_PORT"
wait_port "$WELNOVO_S3_PORT"

# `--serve` keeps the servers up for trying the examples by hand, until Ctrl+C.
if [ "${1:-}" = "--serve" ]; then
  echo "sshd $WELNOVO_HOST:$WELNOVO_SSH_PORT, FTP :$WELNOVO_FTP_PORT, S3 http://$WELNOVO_HOST:$WELNOVO_S3_PORT;" \
    "user $WELNOVO_USER, password $WELNOVO_PASSWORD. Ctrl+C stops them."
  sleep infinity &
  wait $!
fi
mkdir "$work/tmp"
TMPDIR="$work/tmp" dotnet test Welnovo.slnx --no-restore "$@"
