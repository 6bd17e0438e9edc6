#!/bin/bash
# Serves the site on http://127.0.0.1:8080/ after a build (dotnet build Drasatro.sln): the SMTP
# stand-in on 127.0.0.1:587, fastcgi-mono-server4 on 127.0.0.1:9000 and nginx in front of it.
# Its state (logs, the stand-in's mailbox) goes to .run/site; Ctrl-C or a kill stops all three.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
webroot=$root/Drasatro/WebPages
state=$root/.run/site
[ -f "$webroot/bin/Drasatro.dll" ] || { echo "build the site first: dotnet build Drasatro.sln" >&2; exit 1; }
mkdir -p "$state/home" "$state/tmp" "$state/logs" "$state/temp"
export HOME=$state/home TMPDIR=$state/tmp
bash "$root/stubs/smtp-stub.sh" "$state/smtp"
sed "s|WEBROOT|$webroot|" "$root/Drasatro/nginx.conf" >"$state/nginx.conf"
fastcgi-mono-server4 /applications=/:"$webroot" /socket=tcp:127.0.0.1:9000 >"$state/logs/fastcgi.log" 2>&1 &
pids="$! $(cat "$state/smtp/smtp.pid")"
nginx -p "$state" -c "$state/nginx.conf" -g 'daemon off;' &
pids="$pids $!"
trap 'kill $pids 2>/dev/null' EXIT
trap 'exit 0' INT TERM
echo "site: http://127.0.0.1:8080/About.aspx   mailbox: $state/smtp/mailbox"
wait
