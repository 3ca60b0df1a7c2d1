#!/usr/bin/env bash
# Starts the settings window on Linux, as root: installs Mono, Xvfb and Mono's certificate store
# from Debian's packages when they are missing, trusts the cloud API stand-in's certificate, builds
# the window and runs it under Mono on $DISPLAY, or on a new Xvfb display when there is none.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v cert-sync >/dev/null; then
    apt-get update -q
    apt-get install -y -q --no-install-recommends mono-runtime libmono-system-windows-forms4.0-cil \
        libmono-system-net-http4.0-cil ca-certificates-mono xvfb xauth
fi
bash "$root/stubs/make-cert.sh"
dotnet build "$root/ConfigTool/src" -v q -nologo
exe="$root/ConfigTool/src/bin/Debug/net48/BelmeRen.Agent.ConfigTool.exe"
if [ -n "${DISPLAY:-}" ]; then
    exec mono "$exe"
fi
exec xvfb-run -a -s "-screen 0 1024x768x24" mono "$exe"
