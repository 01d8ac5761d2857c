#!/usr/bin/env bash
# The start command for here: runs DalsaLor on the Xamarin.Mac stand-in with its settings pointing at the stand-ins.
# Starts the stub server (stubs/server, 127.0.0.1:8765) unless it already answers, copies stubs/Local.config beside
# DalsaLor.exe, and runs `mono DalsaLor.exe` in the app's folder with HOME set to a fresh temporary folder (or to
# $DALSALOR_HOME when set; the database is $HOME/.config/DalsaLor/DalsaLor.sqlite). Standard input carries the
# stand-in's line commands (stubs/Xamarin.Mac/AppKit.Commands.cs); the app's log goes to stderr. The server it started
# is stopped when the app ends. Build first: dotnet build DalsaLor.sln.
set -uo pipefail
repo="$(cd "$(dirname "$0")" && pwd)"
app="$repo/DalsaLor/bin/Debug/net48"
[ -f "$app/DalsaLor.exe" ] || { echo "start-here: $app/DalsaLor.exe is missing: build with dotnet build DalsaLor.sln" >&2; exit 1; }

server=""
if ! curl -s -o /dev/null http://127.0.0.1:8765/; then
  (cd "$repo/stubs/server" && { [ -d node_modules ] || npm ci --no-audit --no-fund --silent; }) >&2 || exit 1
  node "$repo/stubs/server/server.js" > "${TMPDIR:-/tmp}/dalsalor-stub-server.log" 2>&1 &
  server=$!
  for _ in $(seq 50); do curl -s -o /dev/null http://127.0.0.1:8765/ && break; sleep 0.1; done
fi
trap '[ -n "$server" ] && kill "$server" 2>/dev/null' EXIT

cp "$repo/stubs/Local.config" "$app/Local.config"
home="${DALSALOR_HOME:-$(mktemp -d)}"
cd "$app" && HOME="$home" mono DalsaLor.exe "$@"
