#!/bin/bash
# Builds everything (the two parts, the stand-ins, the tests) and runs all tests under Mono on an Xvfb display.
set -e
cd "$(dirname "$0")"
dotnet build DcTalk.slnx -nologo -v q
xvfb-run -a env LD_PRELOAD="$PWD/tests/bin/Debug/net48/libptyioctl.so" mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/net48/Tests.dll -noshadow "$@"
