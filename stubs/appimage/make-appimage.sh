#!/bin/sh
# Stand-in for appimagetool and the AppImage runtime, which can't be had here.
# Usage: make-appimage.sh <publish folder> <output>
# Writes <output>: a POSIX sh header with a tar.gz of the publish folder plus an AppRun appended.
# Run with --appimage-extract it unpacks into ./squashfs-root and exits 0; run otherwise it
# unpacks into a temporary folder and runs AppRun there with APPIMAGE (its own absolute path)
# and APPDIR set, passing its arguments, and removes the folder when AppRun exits.
set -e
[ -d "$1" ] && [ -n "$2" ] || { echo "usage: $0 <publish folder> <output>" >&2; exit 2; }
stage=$(mktemp -d)
trap 'rm -rf "$stage"' EXIT
cp -a "$1"/. "$stage"/
cat > "$stage/AppRun" <<'APPRUN'
#!/bin/sh
# Starts the launcher from the folder this AppRun sits in.
exec "$(dirname "$(readlink -f "$0")")/PriveRex" "$@"
APPRUN
chmod +x "$stage/AppRun"
{
cat <<'HEADER'
#!/bin/sh
# Stand-in for an AppImage (its runtime and packed files), made by stubs/appimage/make-appimage.sh;
# a tar.gz of the packed folder follows the marker line.
self=$(readlink -f "$0")
skip=$(($(sed -n '/^__PAYLOAD__$/{=;q}' "$self") + 1))
if [ "$1" = --appimage-extract ]; then
  mkdir -p squashfs-root && tail -n +$skip "$self" | tar -xzf - -C squashfs-root
  exit
fi
dir=$(mktemp -d "${TMPDIR:-/tmp}/.mount_XXXXXX") || exit 1
rc=1
tail -n +$skip "$self" | tar -xzf - -C "$dir" && { APPIMAGE=$self APPDIR=$dir "$dir/AppRun" "$@"; rc=$?; }
rm -rf "$dir"
exit $rc
__PAYLOAD__
HEADER
tar -czf - -C "$stage" .
} > "$2"
chmod +x "$2"
