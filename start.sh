#!/usr/bin/env bash
# Builds and starts the program, its listings fetched from the stand-in stubs/listings.py through http_proxy.
set -e
cd "$(dirname "$0")"
dotnet build src -nologo -v q
coproc SITE { exec python3 stubs/listings.py 0; }
trap 'kill $SITE_PID' EXIT
read -r port <&"${SITE[0]}"
cd src/bin/Debug/net48
http_proxy=http://127.0.0.1:$port mono splisti.exe
