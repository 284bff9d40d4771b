#!/usr/bin/env bash
# Runs the example against the stand-ins: builds it, starts the stand-in service on a copy of the
# data set (stubs/data/service) at a free 127.0.0.1 port, runs the example with
# DALRIVEL_SERVICE_ORIGIN pointing at it, and stops the service on exit.
set -euo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
source "$root/stubs/env.sh"
# The example's build builds the service too; its output is shown only when it fails.
build="$(dotnet build "$root/example/Dalrivel.Example" -v q -nologo 2>&1)" || { echo "$build"; exit 1; }

# The service writes what the clients post (install counts) under its data folder: give it a copy.
data="$(mktemp -d)"
cp -r "$root/stubs/data/service/." "$data"
port="$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')"
dotnet "$root/stubs/Dalrivel.Service/bin/Debug/net10.0/Dalrivel.Service.dll" --data "$data" --urls "https://127.0.0.1:$port" &
service=$!
# Keeps the example's exit status; set -e would otherwise end the trap at the killed service's status.
trap 'status=$?; kill $service 2>/dev/null; wait $service 2>/dev/null || true; rm -rf "$data"; exit $status' EXIT
# Ready once the port accepts connections.
for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done

DALRIVEL_SERVICE_ORIGIN="https://127.0.0.1:$port/" \
  dotnet "$root/example/Dalrivel.Example/bin/Debug/net10.0/Dalrivel.Example.dll" "$root/stubs/data/game"
