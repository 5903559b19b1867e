#!/bin/sh
# Starts the launcher here as it is installed. Builds it and lays it out in run/ (or $LAUNCHER_DIR):
# its build output, AppFiles.zip holding the stand-in MyHarmony.exe, Helpers/AppVersion.log and the
# stand-in libUser32.so. Then starts the stand-in setup server (not with NO_SERVER=1) and runs
# `mono MyHarmonyLauncher.exe` with the arguments given and the stand-in libProcessNames.so
# preloaded, under xvfb-run when there is no display, until it and the launchers of an update
# have ended.
#   --fresh             removes the layout first, so the launcher makes its first run
#   UPDATE_VERSION=x    the server announces version x, with the update in its AppFiles.zip
set -e
[ -n "$DISPLAY" ] || exec xvfb-run -a "$0" "$@"
top=$(cd "$(dirname "$0")/.." && pwd)
dir=${LAUNCHER_DIR:-$top/run}
port=${SERVER_PORT:-8765}
if [ "$1" = --fresh ]; then
    rm -rf "$dir"
    shift
fi
build=$dir/build
dotnet build "$top/src" -c Release -nologo -v q -o "$build/launcher" >&2
dotnet build "$top/stubs/MyHarmony" -c Release -nologo -v q -o "$build/app" >&2
mkdir -p "$dir/Helpers" "$dir/server/prod" "$build/update"
cp "$build/launcher/"* "$dir"
gcc -shared -fPIC -o "$dir/libUser32.so" "$top/stubs/User32.c"
gcc -shared -fPIC -o "$build/libProcessNames.so" "$top/stubs/ProcessNames.c" -ldl
# The server's certificate, for the hosts that the launcher reaches over HTTPS, trusted by the
# Mono store of this layout alone (XDG_CONFIG_HOME below).
if [ ! -f "$build/key.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=stand-in -keyout "$build/key.pem" \
        -addext "subjectAltName=DNS:app.remotesetup.example,DNS:app.builds.example" -out "$build/cert.pem" 2> /dev/null
    mkdir -p "$build/.mono/new-certs/Trust"
    cp "$build/cert.pem" "$build/.mono/new-certs/Trust/$(openssl x509 -hash -noout -in "$build/cert.pem").0"
fi
[ -f "$dir/Helpers/AppVersion.log" ] || echo 1.0.1.252 > "$dir/Helpers/AppVersion.log"
[ -f "$dir/AppFiles.zip" ] || (cd "$build/app" && python3 -m zipfile -c "$dir/AppFiles.zip" MyHarmony.exe)

# The update that the server offers: the stand-in MyHarmony and this launcher as its update copy.
cp "$build/app/MyHarmony.exe" "$build/update"
cp "$build/launcher/MyHarmonyLauncher.exe" "$build/update/MyHarmonyLauncherIns.exe"
cp "$build/launcher/MyHarmonyLauncher.exe.config" "$build/update/MyHarmonyLauncherIns.exe.config"
(cd "$build/update" && python3 -m zipfile -c "$dir/server/prod/AppFiles.zip" *)
sed "${UPDATE_VERSION:+s|<WinUpdateVersion>.*<|<WinUpdateVersion>$UPDATE_VERSION<|}" \
    "$top/stubs/serviceConfig.xml" > "$dir/server/prod/serviceConfig.xml"

# A server that already answers on the port (that of a launcher still running) is used as it is.
if [ -z "$NO_SERVER" ] && ! python3 -c "import socket; socket.create_connection(('127.0.0.1', $port))" 2> /dev/null; then
    python3 "$top/stubs/server.py" "$dir/server" "$port" "$build/cert.pem" "$build/key.pem" &
    trap "kill $!" EXIT
    sleep 1
fi
export MONO_IOMAP=all http_proxy=http://127.0.0.1:$port/ XDG_CONFIG_HOME=$build LD_PRELOAD=$build/libProcessNames.so
cd "$dir"
mono MyHarmonyLauncher.exe "$@" || true
# An update goes on in the update copy and the new launcher, which are started by their full path.
while pgrep -f "$dir/MyHarmonyLauncher(Ins)?\.exe" > /dev/null; do
    sleep 1
done
