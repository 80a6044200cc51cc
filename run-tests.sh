#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono; the results go to test-results.xml.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SydaRio.sln -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mono "$runner" tests/SydaRio.Tests/bin/Debug/net48/SydaRio.Tests.dll -noshadow -xml test-results.xml "$@"
