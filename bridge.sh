#!/usr/bin/env bash
# Runs the bridge here, with Debian's Wine as the Windows host (x86_64 only): installs Wine and MinGW
# when missing, makes the Wine prefix .wine/, builds the stand-ins of stubs/ into its system32,
# publishes the bridge to publish/ and runs it with the given arguments, for instance
# ./bridge.sh --background. ./bridge.sh test runs the tests instead, in a prefix of their own, .wine-test/.
set -euo pipefail
cd "$(dirname "$0")"
[ "$(uname -m)" = x86_64 ] || { echo "Wine draait hier alleen x64-Windowscode: x86_64 nodig." >&2; exit 1; }
if ! command -v wine >/dev/null || ! command -v x86_64-w64-mingw32-gcc >/dev/null; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends wine64 wine gcc-mingw-w64-x86-64
fi
prefix=.wine; [ "${1:-}" = test ] && prefix=.wine-test
export WINEPREFIX="${WINEPREFIX:-$PWD/$prefix}" WINEDEBUG=-all WINEDLLOVERRIDES="winscard,schtasks.exe=n"
export BRIDGE_EXE="$PWD/publish/ZalmeLix.Tymio.Bridge.exe"
[ -d "$WINEPREFIX/drive_c" ] || wineboot -i >/dev/null 2>&1
system32="$WINEPREFIX/drive_c/windows/system32"
x86_64-w64-mingw32-gcc -O2 -shared -o "$system32/winbio.dll" stubs/winbio.c
x86_64-w64-mingw32-gcc -O2 -shared -o "$system32/winscard.dll" stubs/winscard.c
x86_64-w64-mingw32-gcc -O2 -o "$system32/schtasks.exe" stubs/schtasks.c
dotnet publish src -c Release -r win-x64 --self-contained -o publish -nologo -v q
if [ "${1:-}" = test ]; then
  wineserver -w && wineserver -p </dev/null >/dev/null 2>&1
  trap 'wineserver -k' EXIT
  dotnet test tests -nologo
else
  exec wine "$BRIDGE_EXE" "$@"
fi
