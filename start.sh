#!/usr/bin/env bash
# Starts the product as a user does: builds, installs build b1 into the default install dir when
# nothing is installed there, starts the gateway stand-in (its arguments follow, e.g. --release DIR)
# and trusts its certificate, then starts the launcher, under Xvfb when there is no DISPLAY.
set -e
cd "$(dirname "$0")"
# Ctrl-C or a failure ends everything that it started.
trap "exit" INT TERM
trap "kill 0" EXIT
dotnet build Program.slnx
install=$HOME/.local/share/Programs/LocalCommander
state=$HOME/.local/share/BrideMexGateway
[ -f "$install/release.json" ] || stubs/install "$install" b1 1.0.0
dotnet stubs/Gateway/bin/Debug/net10.0/Gateway.dll --state "$state" --port 5080 --tls-port 5443 "$@" &
until (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null; do sleep 1; done
cert-sync --user "$state/cert.pem" > /dev/null
if [ -z "$DISPLAY" ]; then
  Xvfb :99 -screen 0 1280x800x24 -noreset &
  export DISPLAY=:99
fi
cd "$install"
mono LocalCommanderLauncher.exe
wait
