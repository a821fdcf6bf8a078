#!/usr/bin/env bash
# Starts the launcher in its build output folder (its working folder), passing the arguments on,
# with the stand-ins from stubs/ in place: the server program in IERP/ and sc.exe on PATH.
set -e
root="$(cd "$(dirname "$0")" && pwd)"
dotnet build "$root/tests/CalmeZa.Launcher.Tests" -nologo -v q # it references the launcher and every stand-in
cd "$root/src/bin/Debug/net48"
if [ ! -d IERP ]; then
  mkdir IERP
  cp "$root/stubs/CalmeZa/bin/Debug/net48/CalmeZa.exe" IERP/
  echo 1.0 > IERP/version.txt
fi
mkdir -p ~/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run
PATH="$root/stubs/sc/bin/Debug/net48:$PATH" exec mono CalmeZa.Launcher.exe "$@"
