#!/bin/sh
# Builds the solution and runs the tests under Mono and Xvfb, with a registry of their own.
# Arguments go to the xunit console (e.g. -method Tests.GalvaZaTests.CheckQuietExitsWithOneWhenUpdatesApplyAndZeroWhenNone).
set -e
cd "$(dirname "$0")/.."
dotnet build Quarinix.sln -nologo -v q
registry=$(mktemp -d)
trap 'rm -rf "$registry"' EXIT
# -noappdomain: GXGPRS holds the COM identity of a managed object, which Mono cannot release when
# the runner unloads a test app domain.
MONO_IOMAP=all MONO_REGISTRY_PATH="$registry" xvfb-run -a mono \
  "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Debug/net48/Tests.dll -noshadow -noappdomain "$@"
