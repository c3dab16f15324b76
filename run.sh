#!/usr/bin/env bash
# Starts DecoyBell under Mono with the Windows stand-ins from stubs/ (build first with ./build.sh).
# Every argument is passed on to DecoyBell.exe. Run as root, which counts as an administrator.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
. "$here/stubs/env.sh"
exec mono "$here/src/bin/Release/net48/DecoyBell.exe" "$@"
