#!/usr/bin/env bash
# Builds every project, then runs the tests under Mono and Xvfb, one at a time.
set -e
cd "$(dirname "$0")"
dotnet build Program.slnx
xvfb-run -a mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/bin/Debug/net48/Tests.dll "$@"
