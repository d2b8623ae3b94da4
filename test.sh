#!/bin/sh
# Builds the program, the stand-in library (stubs/) and the tests, then runs the tests under Mono
# in a network namespace of their own, whose loopback carries the multicast datagrams.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -Wall -o stubs/libadvapi32.so -Wl,-soname,libadvapi32.so stubs/win32.c -lpthread
dotnet build tests
unshare -n sh -c "ip link set lo up multicast on && ip route add 224.0.0.0/4 dev lo &&
    LD_PRELOAD='$PWD/stubs/libadvapi32.so' MONO_IOMAP=all dotnet test tests --no-build"
