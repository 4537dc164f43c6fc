#!/usr/bin/env bash
# Starts the launcher against the stand-ins: the stand-in server (StubServer) on 127.0.0.1 serving
# content/, stubs/launcher.json beside the built launcher, and stubs/ first on PATH (xdg-open).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/StubServer" -nologo -v q
dotnet build "$here/../src" -nologo -v q
cp "$here/launcher.json" "$here/../src/bin/Debug/net10.0/"
dotnet "$here/StubServer/bin/Debug/net10.0/StubServer.dll" "$here/content" 8081 13000 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
trap 'exit 1' INT TERM
for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/8081) 2>/dev/null && break; sleep 0.1; done
PATH="$here:$PATH" "$here/../src/bin/Debug/net10.0/MelriVex" "$@"
