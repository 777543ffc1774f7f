#!/usr/bin/env bash
# Builds every project, then runs the tests under Mono and Xvfb, one at a time. Xvfb runs with
# -noreset: libgdiplus opens and closes the display before Windows Forms opens it, and a server
# that resets when its last client leaves can drop the connection that comes in meanwhile.
set -e
cd "$(dirname "$0")"
dotnet build Program.slnx
xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/bin/Debug/net48/Tests.dll "$@"
