#!/usr/bin/env bash
# Builds every part of DalsaLor (DalsaLor.sln) and runs the tests under Mono, with the stub server
# (stubs/server) up on 127.0.0.1:8765 and HOME pointed at a fresh folder.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build DalsaLor.sln -nologo -v q -clp:ErrorsOnly || exit 1

runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
(cd stubs/server && { [ -d node_modules ] || npm ci --no-audit --no-fund --silent; }) || exit 1
server=""
if ! curl -s -o /dev/null http://127.0.0.1:8765/; then
  node stubs/server/server.js > "${TMPDIR:-/tmp}/dalsalor-stub-server.log" 2>&1 &
  server=$!
  for _ in $(seq 50); do curl -s -o /dev/null http://127.0.0.1:8765/ && break; sleep 0.1; done
fi
test_home=$(mktemp -d)
HOME="$test_home" mono "$runner" tests/DalsaLor.Tests/bin/Debug/net48/DalsaLor.Tests.dll -noshadow -parallel none | tee "$test_home/xunit.out"
status=${PIPESTATUS[0]}
[ -n "$server" ] && kill "$server"
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*' "$test_home/xunit.out" | tail -1)
if [ -n "$summary" ]; then
  read -r total errors failed <<< "$(echo "$summary" | tr -dc '0-9 ' | tr -s ' ')"
  echo "tests: $((total - errors - failed)) passed, $((failed + errors)) failed"
fi
exit "$status"
