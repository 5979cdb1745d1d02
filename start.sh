#!/usr/bin/env bash
# Starts the app on the stand-in phone: builds it, starts the web service stand-in on loopback,
# gives the phone HTTP_PROXY pointing at it, and stops the server when the phone quits.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build stubs/Phone/Phone.csproj -v q -nologo >&2
dotnet build stubs/WebService/WebService.csproj -v q -nologo >&2
export PHONE_DATA_DIR="${PHONE_DATA_DIR:-$HOME/.local/share/miracle-phone}"
port="${SERVICE_PORT:-18080}"
dotnet stubs/WebService/bin/Debug/net10.0/WebService.dll "$port" >&2 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 1
HTTP_PROXY="http://127.0.0.1:$port" dotnet stubs/Phone/bin/Debug/net10.0/Phone.dll
