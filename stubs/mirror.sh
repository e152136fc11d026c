#!/bin/bash
# Stand-in for the files of the three download hosts (downloads.example, download.docker.com, github.com):
#   stubs/mirror.sh <folder>
# builds the mirror that stubs/Windows/System32/curl.exe serves as <folder>/<host>/<path> (a scratch
# host's %SystemRoot%/downloads): the Docker engine zips of both versions of Docker.VersionFor
# (docker/docker.exe, docker/dockerd.exe), the compose download, and trial kit 0123456789ab zipped from
# stubs/kit. The Docker tools are the managed launcher of stubs/docker/launcher.cs, carrying the scripts
# of stubs/docker: a downloaded file has no exec bit, and Mono starts a managed .exe without it.
set -e
stubs="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
mkdir -p "$1"; out="$(cd "$1" && pwd)"
tmp="$(mktemp -d)"; trap 'rm -rf "$tmp"' EXIT
mkdir "$tmp/docker"
res=(); for n in docker dockerd docker-compose; do res+=("-resource:$stubs/docker/$n.exe,$n.exe"); done
mcs -nologo -out:"$tmp/docker/docker.exe" "$stubs/docker/launcher.cs" "${res[@]}"
cp "$tmp/docker/docker.exe" "$tmp/docker/dockerd.exe"
engine="$out/download.docker.com/win/static/stable/x86_64"
compose="$out/github.com/docker/compose/releases/download/v2.39.3"
kit="$out/downloads.example/gluesync-trials"
mkdir -p "$engine" "$compose" "$kit"
for v in 29.2.1 28.5.2; do (cd "$tmp" && python3 -m zipfile -c "$engine/docker-$v.zip" docker); done
cp "$tmp/docker/docker.exe" "$compose/docker-compose-windows-x86_64.exe"
(cd "$stubs/kit" && python3 -m zipfile -c "$kit/0123456789ab-trial-kit.zip" *)
