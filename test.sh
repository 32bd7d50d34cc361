#!/bin/sh
# Builds everything and runs all tests under Mono, on an Xvfb display for the forms.
set -e
cd "$(dirname "$0")"
dotnet build Platform.slnx
cd tests/bin/Debug/net48
MONO_IOMAP=all xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" Tests.dll
