#!/bin/bash
# Stops what start.sh started: the processes recorded in run/*.pid (nginx through its master's pid file).
RUN=${CENSUS_RUN:-$(cd "$(dirname "$0")" && pwd)/run}
for f in "$RUN"/*.pid; do
    [ -f "$f" ] || continue
    pid=$(cat "$f")
    if [ -n "$pid" ] && kill "$pid" 2>/dev/null; then
        for i in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
        kill -0 "$pid" 2>/dev/null && kill -9 "$pid"
        echo "stopped $(basename "$f" .pid) ($pid)"
    fi
    rm -f "$f"
done
