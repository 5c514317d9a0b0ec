#!/bin/bash
# Starts jvnotify as the application does: ./start.sh VERSION (e.g. 91b).
# Lays out a fresh install folder (./install, or $INSTALL), starts the stand-ins for the
# application's program JOB and for the update server, and runs jvnotify there until it exits.
set -e
cd "$(dirname "$0")"
VERSION=${1:?usage: ./start.sh VERSION}
INSTALL=${INSTALL:-$PWD/install}
PORT=${PORT:-8765}
dotnet build src --nologo -v q
rm -rf "$INSTALL"
mkdir -p "$INSTALL"
cp src/bin/Debug/net48/* "$INSTALL"/
# the application's data library; its time stamps the placeholders of names the server lacks
touch "$INSTALL/jobdata.dll"
# stand-in for the application's program JOB (job.exe): jvnotify runs while a process named job runs
cp /bin/sleep "$INSTALL/job"

pids=""
trap 'kill $pids 2>/dev/null || true' EXIT
trap 'exit 130' INT TERM
"$INSTALL/job" infinity &
pids="$pids $!"
echo "job stand-in: pid $!; end it (kill $! or pkill -x job) and jvnotify exits at its next tick"
python3 stubs/update_server.py stubs/updates "$PORT" 40 &
pids="$pids $!"
if [ -z "$DISPLAY" ]; then
    Xvfb -displayfd 3 -screen 0 800x600x24 3>"$INSTALL/display" &
    pids="$pids $!"
    while [ ! -s "$INSTALL/display" ]; do sleep 0.1; done
    export DISPLAY=:$(cat "$INSTALL/display")
    trayer --edge top --align right --widthtype request --height 24 &
    pids="$pids $!"
fi
echo "install folder: $INSTALL; display: $DISPLAY"
cd "$INSTALL"
MONO_IOMAP=all http_proxy=http://127.0.0.1:$PORT mono jvnotify.exe "$VERSION"
