#!/usr/bin/env bash
# Builds everything and runs all tests (the README's one test command; .ci/run calls it).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Security.sln -c Release
dotnet test tests/TokenVault.Tests/TokenVault.Tests.csproj -c Release --no-build
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/EvneLio.Tests/bin/Release/net48/EvneLio.Tests.dll
