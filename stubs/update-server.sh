#!/usr/bin/env bash
# Stand-in for Printa's update server: it zips a built program folder as the next version, writes
# the manifest (update.json) beside it pointing at 127.0.0.1, and serves both over HTTP on
# 127.0.0.1 until it is stopped.
# Usage: stubs/update-server.sh <program folder> [port, 8765] [version, 1.0.3] [vc, 4]
set -e
app=$(cd "$1" && pwd)
port=${2:-8765}
version=${3:-1.0.3}
vc=${4:-4}
www=$(mktemp -d)
(cd "$app" && python3 -m zipfile -c "$www/printa-$version.zip" $(ls -A))
cat > "$www/update.json" <<JSON
{"vc": $vc, "version": "$version", "url": "http://127.0.0.1:$port/printa-$version.zip", "notes": "نسخة $version"}
JSON
echo "update server: http://127.0.0.1:$port/update.json" >&2
cd "$www"
exec python3 -m http.server "$port" --bind 127.0.0.1
