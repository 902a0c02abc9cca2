#!/usr/bin/env bash
# Builds the whole solution and runs all tests under mono (WinForms tests under Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Galvira.slnx -c Release -nologo -v q
# the PC/SC stand-in, beside each program and test that loads winscard.dll
gcc -shared -fPIC -O2 -Wall -o stubs/winscard/libwinscard.so stubs/winscard/winscard.c
for dir in tests/bin/Release/net48 examples/CardExample/bin/Release/net48; do cp stubs/winscard/libwinscard.so "$dir/"; done
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
xvfb-run -a mono "$runner" tests/bin/Release/net48/Tests.dll -noshadow -xml test-results.xml
