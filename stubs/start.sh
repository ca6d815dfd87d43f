#!/usr/bin/env bash
# Starts the launcher as a player would, with every stand-in from stubs/: publishes it, packs it
# with the AppImage stand-in, lays out a throwaway home with the Steam and Valheim stand-ins,
# starts the site stand-in on a free local port with a copy of its sample data, and opens the
# launcher's AppImage against it. DEBUG=1 builds a debug launcher whose DebugBase is the stand-in.
#   stubs/start.sh            DEBUG=1 stubs/start.sh
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
tmp=$(mktemp -d "${TMPDIR:-/tmp}/priverex-run.XXXXXX")
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
base=http://127.0.0.1:$port
home=$tmp/home

# The launcher, published and packed as the AppImage a player downloads; the site stand-in built.
debug=()
[ "${DEBUG:-0}" = 1 ] && debug=(-p:DebugBase="$base")
dotnet publish "$root/src" -c Release --use-current-runtime --self-contained false -o "$tmp/publish" "${debug[@]}"
mkdir -p "$home/Downloads"
bash "$root/stubs/appimage/make-appimage.sh" "$tmp/publish" "$home/Downloads/PriveRex.AppImage"
dotnet build "$root/stubs/Site" -o "$tmp/site" >"$tmp/site-build.log"

# A throwaway home: Steam with Valheim in its library, the steam command first on PATH.
export HOME=$home XDG_DATA_HOME=$home/.local/share XDG_CACHE_HOME=$home/.cache
steam=$XDG_DATA_HOME/Steam
game=$steam/steamapps/common/Valheim
mkdir -p "$game" "$tmp/bin" "$XDG_CACHE_HOME"
install -m 755 "$root/stubs/steam/valheim.x86_64" "$game/valheim.x86_64"
install -m 755 "$root/stubs/steam/steam" "$tmp/bin/steam"
printf '"libraryfolders"\n{\n\t"0"\n\t{\n\t\t"path"\t\t"%s"\n\t\t"apps"\n\t\t{\n\t\t\t"892970"\t\t"0"\n\t\t}\n\t}\n}\n' \
    "$steam" > "$steam/steamapps/libraryfolders.vdf"
export PATH=$tmp/bin:$PATH

# The site stand-in, serving a copy of the sample data that a tester edits.
data=$tmp/site-data
cp -r "$root/stubs/Site/data" "$data"
mkdir -p "$data/release"
dotnet "$tmp/site/Site.dll" "$data" "$port" >"$tmp/site.log" 2>&1 &
site_pid=$!
trap 'kill "$site_pid" 2>/dev/null || true' EXIT
trap 'exit 130' INT TERM
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do
    kill -0 "$site_pid" 2>/dev/null || { cat "$tmp/site.log"; exit 1; }
    sleep 0.2
done

if [ "${DEBUG:-0}" != 1 ]; then
    export LANDETO_MANIFEST=$base/launcher/manifest.json LANDETO_STATUS=$base/api/status \
           LANDETO_RELEASE=$base/launcher/linux.json LANDETO_SITE=$base
fi
"$home/Downloads/PriveRex.AppImage" >"$tmp/launcher.out" 2>&1 &

cache=$XDG_CACHE_HOME/PriveRex$([ "${DEBUG:-0}" = 1 ] && echo Debug || true)
cat <<MSG

Everything is in     $tmp
  home               $home  (the launcher's AppImage in Downloads/)
  Valheim            $game  (the game stand-in logs beside it)
  steam on PATH      $tmp/bin/steam  (logs beside it)
  site stand-in      $base  (log: $tmp/site.log)
Data a tester edits  $data
  status.json        the server's status; edit "online"/"players", delete it for a failing status
  release/           launcher releases: the newest *.AppImage is offered as the update
  feedback.jsonl     the feedback the launcher sent, one JSON a line
Launcher log         $cache/launcher.log; its output: $tmp/launcher.out
Self-update (release build): a second published build with a higher -p:Version= packed into release/ is what
  the installed launcher then finds: dotnet publish src -c Release -p:Version=1.1.0 -o DIR &&
  stubs/appimage/make-appimage.sh DIR $data/release/PriveRex-1.1.0.AppImage
MSG
read -r -p "Press Enter to stop the site stand-in. " || wait "$site_pid"
