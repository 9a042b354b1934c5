#!/bin/bash
# Builds everything (Census.slnx) and runs the tests under Mono with xunit's console runner.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build Census.slnx
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/Census.Tests/bin/Census.Tests.dll
