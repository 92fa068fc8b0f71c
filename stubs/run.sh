#!/bin/bash
# Starts Maneside under Mono against the stand-ins in stubs/: builds the program and the
# Win32 stand-in library, starts the stand-in game server on 127.0.0.1, an X display from
# Xvfb when none is set, and points the program's server setting at the stand-in.
set -e
cd "$(dirname "$0")/.."
PORT=${PORT:-8765}
dotnet build Maneside.csproj -nologo -v q
python3 stubs/server.py "$PORT" &
PIDS=$!
trap 'kill $PIDS 2>/dev/null' EXIT
if [ -z "$DISPLAY" ]; then
  Xvfb :77 -screen 0 1920x1080x24 -nolisten tcp &
  PIDS="$PIDS $!"
  export DISPLAY=:77
fi
sleep 1
CFG="${XDG_CONFIG_HOME:-$HOME/.config}/Maneside"
mkdir -p "$CFG"
touch "$CFG/settings.txt"
grep -v '^server=' "$CFG/settings.txt" > "$CFG/settings.tmp" || true
echo "server=http://127.0.0.1:$PORT" >> "$CFG/settings.tmp"
mv "$CFG/settings.tmp" "$CFG/settings.txt"
MONO_IOMAP=all mono bin/Debug/net48/Maneside.exe "$@"
