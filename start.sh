#!/bin/bash
# Starts the census back end on http://127.0.0.1:8080: nginx -> fastcgi-mono-server4 (127.0.0.1:9000)
# serving src/ at / and the logon stand-in stubs/connect at /connect, plus the Google stand-in on :8089.
# CENSUS_APP / CENSUS_RUN override the web root and the run folder. Does not build.
set -e
ROOT=$(cd "$(dirname "$0")" && pwd)
APP=$(cd "${CENSUS_APP:-$ROOT/src}" && pwd)
RUN=${CENSUS_RUN:-$ROOT/run}
[ -f "$APP/bin/ServiceCensusCore.dll" ] || { echo "start.sh: $APP/bin/ServiceCensusCore.dll is missing; build first (dotnet build)." >&2; exit 1; }
[ -f "$ROOT/stubs/connect/bin/Connect.dll" ] || { echo "start.sh: stubs/connect/bin/Connect.dll is missing; build stubs/connect/Connect.csproj first." >&2; exit 1; }
ls "$RUN"/*.pid >/dev/null 2>&1 && { echo "start.sh: already running (pid files in $RUN); run ./stop.sh first." >&2; exit 1; }
for p in 8080 9000 8089; do
    (exec 3<>/dev/tcp/127.0.0.1/$p) 2>/dev/null && { echo "start.sh: port $p on 127.0.0.1 is already in use." >&2; exit 1; }
done
mkdir -p "$RUN/tmp"
cd "$RUN"
export MONO_IOMAP=all

setsid fastcgi-mono-server4 "/applications=/:$APP,/connect:$ROOT/stubs/connect" /socket=tcp:127.0.0.1:9000 \
    >"$RUN/fastcgi.log" 2>&1 </dev/null &
echo $! >"$RUN/fastcgi.pid"

G="$ROOT/stubs/GoogleServer"
if [ -f "$G/bin/GoogleServer.exe" ]; then
    setsid mono "$G/bin/GoogleServer.exe" 8089 "$G/data.json" >"$RUN/google.log" 2>&1 </dev/null &
    echo $! >"$RUN/google.pid"
else
    echo "start.sh: $G/bin/GoogleServer.exe not built; Google stand-in not started."
fi

U=""; [ "$(id -u)" = 0 ] && U="user $(id -un);"
sed -e "s|@RUN@|$RUN|g" -e "s|@APP@|$APP|g" -e "s|@USER@|$U|" "$ROOT/host/nginx.conf" >"$RUN/nginx.conf"
nginx -p "$RUN" -c "$RUN/nginx.conf" -e "$RUN/nginx-error.log" || { echo "start.sh: nginx failed; run ./stop.sh" >&2; exit 1; }

echo "Waiting for http://127.0.0.1:8080/ (first request compiles the site) ..."
for i in $(seq 180); do
    code=$(curl -s -o /dev/null -w '%{http_code}' --max-time 120 http://127.0.0.1:8080/ || true)
    [ "$code" != 000 ] && [ "$code" != 502 ] && { echo "Census back end: http://127.0.0.1:8080/ (HTTP $code). Logs: $RUN/*.log"; exit 0; }
    sleep 1
done
echo "start.sh: no answer from http://127.0.0.1:8080/; see $RUN/*.log, then run ./stop.sh" >&2
exit 1
