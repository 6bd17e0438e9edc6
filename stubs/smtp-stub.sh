#!/bin/bash
# Starts the SMTP stand-in (stubs/smtp_stub.py) on 127.0.0.1:587, with its state in STATE_DIR:
# a self-signed certificate for localhost, trusted for Mono with cert-sync --user (for this
# $HOME), and the mailbox STATE_DIR/mailbox, exported as SMTP_MAILBOX.
#   smtp-stub.sh STATE_DIR             starts it in the background (pid in STATE_DIR/smtp.pid)
#   smtp-stub.sh STATE_DIR COMMAND...  runs COMMAND while it runs, then stops it
set -e
state=$(mkdir -p "${1:?usage: smtp-stub.sh STATE_DIR [COMMAND...]}/mailbox" && cd "$1" && pwd)
shift
if [ ! -f "$state/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
        -addext subjectAltName=DNS:localhost -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
fi
# cert-sync files a certificate under its subject's hash and would drop a new one whose name an
# older certificate for localhost already has, so that older one goes first.
rm -f "$HOME/.config/.mono/new-certs/Trust/$(openssl x509 -noout -subject_hash -in "$state/cert.pem").0"
cert-sync --user "$state/cert.pem" >/dev/null
python3 "$(dirname "$0")/smtp_stub.py" "$state/mailbox" "$state/cert.pem" "$state/key.pem" >"$state/smtp.log" 2>&1 &
echo $! >"$state/smtp.pid"
for _ in $(seq 50); do
    (exec 3<>/dev/tcp/127.0.0.1/587) 2>/dev/null && break
    sleep 0.2
done
(exec 3<>/dev/tcp/127.0.0.1/587) 2>/dev/null || { echo "the SMTP stand-in did not start: see $state/smtp.log" >&2; exit 1; }
export SMTP_MAILBOX="$state/mailbox"
[ $# -eq 0 ] && exit 0
status=0
"$@" || status=$?
kill "$(cat "$state/smtp.pid")" 2>/dev/null || true
exit $status
