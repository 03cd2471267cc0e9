#!/usr/bin/env bash
# Starts MouseWalk on this Linux machine as its users start it on Windows: runs setup.sh, builds the
# app, starts Xvfb (when there is no DISPLAY), trayer for the tray icon and the server stand-in (its
# release folder is the app's own build folder unless RELEASES names another), then
# `mono MouseWalk.exe "$@"` with the Windows stand-in; what it started stops when the app exits
# (and the copy an installed update restarts).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
root="$(dirname "$here")"
out="$here/.build"
bash "$here/setup.sh"
dotnet build "$root/src/MouseWalk.csproj" -v q -nologo -o "$out/app" >/dev/null
cp --remove-destination "$out/libuser32.so" "$out/app/"
echo '<configuration><dllmap dll="gdi32.dll" target="libuser32.so"/></configuration>' > "$out/app/MouseWalk.exe.config"
started=()
stop() { for p in "${started[@]}"; do kill "$p" 2>/dev/null || true; done; }
trap stop EXIT
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:${XVFB_DISPLAY:-77}
  Xvfb "$DISPLAY" -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 & started+=($!)
  sleep 1
fi
if [ -z "${NO_TRAYER:-}" ]; then
  trayer --edge top --align right --widthtype pixel --width 120 --height 32 >/dev/null 2>&1 & started+=($!)
fi
if ! (echo > /dev/tcp/127.0.0.1/443) 2>/dev/null; then
  dotnet "$out/server/mouse-walk-server.dll" "${RELEASES:-$out/app}" "$out/server.pem" "$out/server.key" >"$out/server.log" 2>&1 & started+=($!)
  for _ in $(seq 50); do (echo > /dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.2; done
fi
cd "$out/app"
MONO_WINFORMS_XIM_STYLE=disabled LD_LIBRARY_PATH="$out/app${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" mono MouseWalk.exe "$@" || status=$?
# An installed update exits the app and restarts it through the updater; wait for both to end.
while pgrep -f "updater.exe --apply-update|$out/app/MouseWalk.exe" >/dev/null; do sleep 1; done
exit "${status:-0}"
