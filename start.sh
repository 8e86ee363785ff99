#!/usr/bin/env bash
# Starts the client as its users run it: builds it, starts the server replacement on
# 127.0.0.1:${PORT:-8080} over a working copy of its data folder, writes settings.xml beside
# JaltaRio.exe when there is none, and runs the client under mono (inside a virtual display when
# there is no DISPLAY). The server stops when the client exits.
set -euo pipefail
cd "$(dirname "$0")"
port=${PORT:-8080}
data=${DATA:-/tmp/jaltario-data}
dotnet build src -nologo -v q
out=src/bin/Debug/net48
[ -d "$data" ] || cp -r stubs/server/data "$data"
python3 stubs/server/server.py --port "$port" --data "$data" &
server=$!
trap 'kill $server' EXIT
[ -f "$out/settings.xml" ] || cat > "$out/settings.xml" <<SETTINGS
<?xml version="1.0" encoding="utf-8"?>
<Settings>
  <Server>http://127.0.0.1:$port</Server>
  <ActivationKey>Demo</ActivationKey>
  <App>Demo</App>
</Settings>
SETTINGS
if [ -n "${DISPLAY:-}" ]; then
    mono "$out/JaltaRio.exe"
else
    xvfb-run -a -s "-screen 0 480x640x24" mono "$out/JaltaRio.exe"
fi
