# Sourced by build.sh, run.sh and by hand before the audit tool: points Mono at the Windows
# stand-ins in stubs/lib, keeps their state (WFP objects, audit policy, the event log) in
# DECOYBELL_STUB_STATE, and lays out the Security event log, which Windows always has.
STUBS_DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export LD_LIBRARY_PATH="$STUBS_DIR/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_CONFIG="$STUBS_DIR/lib/mono.config"
export DECOYBELL_STUB_STATE="${DECOYBELL_STUB_STATE:-/var/lib/decoybell-stubs}"
export MONO_EVENTLOG_TYPE="local:$DECOYBELL_STUB_STATE/eventlog"
mkdir -p "$DECOYBELL_STUB_STATE/eventlog/Security"
