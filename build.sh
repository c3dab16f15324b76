#!/usr/bin/env bash
# Builds everything (the native Windows stand-ins, DecoyBell.exe, the audit tool and the tests)
# and runs all tests under Mono against a fresh stand-in state folder. Run as root, which the
# stand-ins treat as an elevated administrator.
set -euo pipefail
cd "$(dirname "$0")"

make -C stubs
dotnet build tests/DecoyBell.Tests.csproj -c Release -nologo -v quiet

export DECOYBELL_STUB_STATE="$(mktemp -d)"
. stubs/env.sh
packages="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: *//')"
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
results="$DECOYBELL_STUB_STATE/results.xml"
status=0
mono "$runner" tests/bin/Release/net48/DecoyBell.Tests.dll -parallel none -noshadow -xml "$results" || status=$?

# One plain summary line, read from the runner's XML report.
if [ -f "$results" ]; then
    passed=$(grep -o 'passed="[0-9]*"' "$results" | head -n 1 | tr -dc 0-9)
    failed=$(grep -o 'failed="[0-9]*"' "$results" | head -n 1 | tr -dc 0-9)
    echo "${passed:-0} passed, ${failed:-0} failed"
fi
exit $status
