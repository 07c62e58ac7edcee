#!/usr/bin/env bash
# Stand-in start for this machine (Debian, Mono): serves stubs/oyun on 127.0.0.1:8000 in place of
# the game's server, registers stubs/chrome.exe as chrome.exe under HKCU App Paths in Mono's
# registry (KAYIT=0 removes that instead), puts stubs/CallaNo.ini beside the built CallaNo.exe and
# runs it on an X display (Xvfb :99, started here if DISPLAY is unset).
cd "$(dirname "$0")/.."
[ -n "${DISPLAY:-}" ] || { export DISPLAY=:99; [ -e /tmp/.X11-unix/X99 ] || { nohup Xvfb :99 -screen 0 1920x1080x24 >/dev/null 2>&1 & sleep 1; }; }
nohup python3 -m http.server 8000 --bind 127.0.0.1 --directory stubs/oyun >/dev/null 2>&1 &
kayit="$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/app paths/chrome.exe"
if [ "${KAYIT:-1}" = 0 ]; then rm -rf "$kayit"; else
  mkdir -p "$kayit" && printf '<values>\n<value name="" type="string">%s</value>\n</values>\n' "$PWD/stubs/chrome.exe" > "$kayit/values.xml"
fi
cp stubs/CallaNo.ini src/bin/Debug/net48/
MONO_IOMAP=all exec mono src/bin/Debug/net48/CallaNo.exe
