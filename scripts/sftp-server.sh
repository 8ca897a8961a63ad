#!/usr/bin/env bash
# Starts a real SFTP server for runs and tests: OpenSSH's sshd with its own config on 127.0.0.1
# and a free port, internal-sftp, password login for the test account ftpbatch (password ftpbatch,
# home /home/ftpbatch). Needs root. Prints the port and keeps it in $DIR/port; a second call
# reuses the running server.
set -eu
DIR=${FTPBATCH_SSHD_DIR:-/tmp/ftpbatch-sshd}
mkdir -p "$DIR" /run/sshd
id ftpbatch >/dev/null 2>&1 || useradd -m -s /bin/sh ftpbatch
echo ftpbatch:ftpbatch | chpasswd
if [ -f "$DIR/sshd.pid" ] && kill -0 "$(cat "$DIR/sshd.pid")" 2>/dev/null; then
  cat "$DIR/port"
  exit 0
fi
[ -f "$DIR/host_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$DIR/host_key"
PORT=2222
while (echo >"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; do PORT=$((PORT + 1)); done
cat > "$DIR/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port $PORT
HostKey $DIR/host_key
PidFile $DIR/sshd.pid
PasswordAuthentication yes
Subsystem sftp internal-sftp
CONF
/usr/sbin/sshd -f "$DIR/sshd_config" -E "$DIR/sshd.log"
echo "$PORT" > "$DIR/port"
echo "$PORT"
