#!/usr/bin/env bash
# Lays out the demo host on this machine under <root> (default /tmp/beldelix) from stubs/demo and
# stubs/runtime, makes the demo database afresh in the local PostgreSQL, and starts the stand-ins: the
# admin agent (port from src/console.settings) and the runtime listener (the runtime's adxdstart).
# usage: bash stubs/demo.sh [root]
set -e
here=$(cd "$(dirname "$0")" && pwd)
root=${1:-/tmp/beldelix}
port=$(sed -n 's/^config.agent.port=//p' "$here/../src/console.settings")
for pid in "$root/agent.pid" "$root/runtime/adxd.pid"; do
    [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true
done
rm -rf "$root"
mkdir -p "$root"
cp -r "$here/demo/." "$here/runtime" "$root/"
mkdir -p "$root/folders/X3_PUB" "$root/folders/X3/FIL" "$root/runtime/tmp"
sed -i "s#@ROOT@#$root#g" "$root/adxadmin/"*.xml "$root/solutions/DEMO/solution.xml" "$root/apache/conf/httpd.conf"
# DEMOBI: the same solution with a BI application
mkdir "$root/solutions/DEMOBI"
sed 's/name="DEMO"/name="DEMOBI"/; s/name="X3APP" type="X3"/name="BIAPP" type="BI"/' "$root/solutions/DEMO/solution.xml" \
    > "$root/solutions/DEMOBI/solution.xml"
for stub in AdminAgent RuntimeListener; do
    [ -f "$here/$stub/bin/Debug/net48/$stub.exe" ] || dotnet build -v q "$here/$stub" >/dev/null
done
cp "$here/RuntimeListener/bin/Debug/net48/"*.{exe,dll} "$root/runtime/bin/"
export PGPASSWORD=postgres
for sql in "drop database if exists x3demo" "drop role if exists x3, x3_adx, x3_adx_sys, seed, seed_adx" "create database x3demo"; do
    psql -h localhost -U postgres -qc "$sql"
done
ADXDIR="$root/adxadmin" PATH="$HOME/.dotnet/tools:$PATH" nohup mono "$here/AdminAgent/bin/Debug/net48/AdminAgent.exe" "$port" \
    > "$root/agent.log" 2>&1 < /dev/null &
echo $! > "$root/agent.pid"
APPLIDIR="$root/folders" sh "$root/runtime/bin/adxdstart" 17000
sleep 1
