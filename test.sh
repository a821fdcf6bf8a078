#!/usr/bin/env bash
# Builds the launcher, the stand-ins from stubs/ and the tests, and runs every test under Mono.
set -e
cd "$(dirname "$0")"
dotnet build tests/CalmeZa.Launcher.Tests -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mono "$runner" tests/CalmeZa.Launcher.Tests/bin/Debug/net48/CalmeZa.Launcher.Tests.dll "$@"
