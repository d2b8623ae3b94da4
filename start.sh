#!/bin/sh
# Starts CashDrawReceive under Mono with the Windows stand-in, in the network namespace "cashdrawer".
# Usage: ./start.sh console|install|uninstall, from the folder that holds the drawers' ports (COM1 ...).
here=$(cd "$(dirname "$0")" && pwd)
if ! ip netns list | grep -qw cashdrawer; then
    ip netns add cashdrawer && ip -n cashdrawer link set lo up multicast on &&
    ip -n cashdrawer route add 224.0.0.0/4 dev lo || exit 1
fi
exec ip netns exec cashdrawer env LD_PRELOAD="$here/stubs/libadvapi32.so" MONO_IOMAP=all \
    SCM_STORE="${SCM_STORE:-$here/scm}" MONO_EVENTLOG_TYPE="${MONO_EVENTLOG_TYPE:-local:$here/eventlog}" \
    mono "$here/src/bin/Debug/net48/CashDrawReceive.exe" "$@"
