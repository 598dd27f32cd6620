#!/usr/bin/env bash
# Builds the program and its tests, starts Xvfb and a local prosody (accounts alice/alicepw and
# bob/bobpw), runs the tests under Mono, and stops both after. Exits non-zero when a test fails.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/Zim.Tests.csproj -nologo -v q
out=tests/bin/Debug/net48
pgrep -f "Xvfb :97" > /dev/null || rm -f /tmp/.X97-lock /tmp/.X11-unix/X97
Xvfb :97 -screen 0 1024x768x24 > /dev/null 2>&1 &
xvfb=$!
export DISPLAY=:97
bash tests/prosody.sh
trap 'bash tests/prosody.sh stop; kill $xvfb 2>/dev/null || true' EXIT
status=0
# The desktop's opener is a test double that notes what the program opens.
export PATH="$PWD/tests/fakebin:$PATH" ZIM_OPENED=$(mktemp)
# The start test ends the program it started, so it runs in a process of its own; each run has a
# per-user folder of its own.
for run in "-trait Run=Start" "-notrait Run=Start"; do
	XDG_CONFIG_HOME=$(mktemp -d) timeout 900 mono $out/xunit.console.exe $out/Zim.Tests.dll -noshadow -noappdomain -parallel none $run || status=1
done
exit $status
