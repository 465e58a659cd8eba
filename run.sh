#!/usr/bin/env bash
# ./run.sh test               builds the library and runs its tests under mono
# ./run.sh example ARGS...    builds and runs the example (see README.md)
# Each starts the licence-portal stand-in on loopback first and stops it after.
set -e
cd "$(dirname "$0")"

PORT="${PORTAL_PORT:-8741}"
export PORTAL_LM_URI="http://127.0.0.1:$PORT/LM/1.3/API/"
# HardwareInfo reads the computer's name from this variable, as Windows sets it.
export ComputerName="${ComputerName:-$(uname -n)}"

build() {
    for project in "$@"; do
        output="$(dotnet build -nologo -v q "$project")" || { echo "$output"; exit 1; }
    done
}

start_portal() {
    mono stubs/LicencePortal/bin/Debug/net48/LicencePortal.exe "$PORTAL_LM_URI" &
    PORTAL_PID=$!
    trap 'kill $PORTAL_PID 2>/dev/null' EXIT
    for i in $(seq 100); do
        (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && return
        sleep 0.1
    done
    echo "the licence portal stand-in did not start" >&2
    exit 1
}

case "$1" in
    test)
        build stubs/LicencePortal/LicencePortal.csproj tests/Security.Tests.csproj
        start_portal
        RUNNER="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
        set +e
        mono "$RUNNER" tests/bin/Debug/net48/Security.Tests.dll | tee /tmp/security-tests.$$
        status=${PIPESTATUS[0]}
        awk '/Total:/ { gsub(",", ""); print "tests: " $3 - $7 - $9 " passed, " $5 + $7 " failed, " $9 " skipped" }' /tmp/security-tests.$$
        rm -f /tmp/security-tests.$$
        exit $status
        ;;
    example)
        shift
        build stubs/LicencePortal/LicencePortal.csproj example/Example.csproj
        start_portal > /dev/null
        mono example/bin/Debug/net48/Example.exe "$@"
        ;;
    *)
        echo "usage: ./run.sh test | ./run.sh example application userName organisation eMailAddress serialNo licenceKey moduleShortCut" >&2
        exit 1
        ;;
esac
