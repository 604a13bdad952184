#!/usr/bin/env bash
# Builds the solution and runs every test under Mono, in a home folder of its own
# (session, profiles, receipts, Mono's certificate store and key pairs stay out of the user's).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build VelriTia.slnx -c Release
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
HOME="$home" XDG_DATA_HOME="$home/.local/share" XDG_CONFIG_HOME="$home/.config" \
    mono "$runner" tests/VelriTia.Tests/bin/Release/net48/VelriTia.Tests.dll -noshadow
