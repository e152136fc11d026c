#!/bin/bash
# Start command for gluesync-setup.exe on this Linux machine, with the Windows host stood in for:
#   stubs/host.sh <command> [options]
# Prepares a scratch host once in $GLUESYNC_HOST (default /tmp/gluesync-host): Windows/ (a copy of
# stubs/Windows, the SystemRoot, with the download mirror of stubs/mirror.sh in Windows/downloads),
# Program Files/ (ProgramW6432) and registry/ (MONO_REGISTRY_PATH, Mono's stand-in for HKLM).
# It exports them, keeps the run on 127.0.0.1 (network checks skipped, telemetry to
# stubs/telemetry-receiver.py's default port, a closed local proxy for other downloads), cds into
# the scratch host and runs the built program under Mono.
set -e
repo="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
exe="$repo/src/bin/Release/net48/gluesync-setup.exe"
host="${GLUESYNC_HOST:-/tmp/gluesync-host}"
[ -f "$exe" ] || { echo "host.sh: $exe is missing; build it first: dotnet build src -c Release" >&2; exit 1; }
if [ ! -d "$host/Windows" ]; then
  mkdir -p "$host/Program Files" "$host/registry"
  cp -a "$repo/stubs/Windows" "$host/Windows"
  "$repo/stubs/mirror.sh" "$host/Windows/downloads"
  echo "host.sh: scratch host prepared in $host" >&2
fi
export SystemRoot="$host/Windows" ProgramW6432="$host/Program Files" MONO_REGISTRY_PATH="$host/registry"
export GLUESYNC_PREFLIGHT_SKIP_NETWORK="${GLUESYNC_PREFLIGHT_SKIP_NETWORK:-1}"
export GLUESYNC_TELEMETRY_URL="${GLUESYNC_TELEMETRY_URL:-http://127.0.0.1:8765/telemetry}"
export http_proxy="${http_proxy:-http://127.0.0.1:9}" https_proxy="${https_proxy:-http://127.0.0.1:9}"
export no_proxy="${no_proxy:-127.0.0.1,localhost}"
# Without Paths.RootOverride the program keeps status.json, state.json and its logs in Mono's
# CommonApplicationData: one folder literally named /usr/share/CALVEBEX\Gluesync\Installer. Mono
# hands an unquoted argument on without its backslashes (schtasks /XML <that folder>/logs/...):
# a link under the stripped name lets the stand-ins find it.
gs='/usr/share/CALVEBEX\Gluesync\Installer'
mkdir -p "$gs" && { [ -e /usr/share/CALVEBEXGluesyncInstaller ] || ln -s "$gs" /usr/share/CALVEBEXGluesyncInstaller; } \
  || echo "host.sh: cannot prepare $gs (the program needs to write there)" >&2
cd "$host"
exec mono "$exe" "$@"
