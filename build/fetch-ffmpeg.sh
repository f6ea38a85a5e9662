#!/usr/bin/env bash
# Lays FFmpeg 7.1's shared libraries (and its ffmpeg tool) into a folder, under the versioned names
# FFmpeg.AutoGen 7.1.1 loads (libavcodec.so.61 ...). FFmpeg is built from the source package of the
# Debian release that ships 7.1 (trixie), fetched with a private apt configuration whose deb-src URI
# comes from this machine's own apt sources, with x264, libvpx and vid.stab. The build is kept in a
# cache outside the clone ($HOME/.cache/jalnetro-ffmpeg/<version>-<arch>) and laid from there.
# Nothing of it is committed: the default folder, artifacts/ffmpeg/<arch>, is ignored by git.
# Needs: build-essential nasm pkg-config patchelf libx264-dev libvpx-dev libvidstab-dev.
# Usage: build/fetch-ffmpeg.sh [target-folder]
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
case "$(uname -m)" in
  x86_64) arch=linux-x64 ;;
  aarch64|arm64) arch=linux-arm64 ;;
  *) echo "fetch-ffmpeg: no FFmpeg build for $(uname -m)" >&2; exit 1 ;;
esac
target="${1:-$root/artifacts/ffmpeg/$arch}"
libraries="libavcodec.so.61 libavformat.so.61 libavutil.so.59 libswscale.so.8 libswresample.so.5 libavfilter.so.10 libavdevice.so.61 libpostproc.so.58"
if [ -e "$target/libpostproc.so.58" ] && [ -e "$target/ffmpeg" ]; then exit 0; fi
cache="${HOME}/.cache/jalnetro-ffmpeg/7.1-$arch"
mkdir -p "$(dirname "$cache")"
exec 9>"$cache.lock"
flock 9
if [ ! -e "$cache/bin/ffmpeg" ]; then
  work="$(mktemp -d)"
  trap 'rm -rf "$work"' EXIT
  # The archive URI of this machine's own Debian sources, with trixie's source suite.
  uri="$(grep -hoE '^(URIs:|deb) +[a-z]+://[^ ]+/debian/?( |$)' /etc/apt/sources.list.d/*.sources /etc/apt/sources.list 2>/dev/null \
    | head -n1 | awk '{print $2}' || true)"
  [ -n "$uri" ] || { echo "fetch-ffmpeg: no Debian archive in the apt sources" >&2; exit 1; }
  mkdir -p "$work/apt/lists/partial" "$work/apt/cache/archives/partial" "$work/apt/parts" "$work/src"
  echo "deb-src [signed-by=/usr/share/keyrings/debian-archive-keyring.gpg] $uri trixie main" > "$work/apt/sources.list"
  apt_options=(-o "Dir::Etc::SourceList=$work/apt/sources.list" -o "Dir::Etc::SourceParts=$work/apt/parts"
    -o "Dir::State::Lists=$work/apt/lists" -o "Dir::Cache=$work/apt/cache" -o "APT::Sandbox::User=root")
  apt-get "${apt_options[@]}" -qq update
  (cd "$work/src" && apt-get "${apt_options[@]}" -qq source --download-only ffmpeg)
  tar xf "$(ls "$work"/src/ffmpeg_*.orig.tar.* | grep -v "\.asc$" | head -n1)" -C "$work/src"
  source_dir="$(find "$work/src" -mindepth 1 -maxdepth 1 -type d -name 'ffmpeg*' | head -n1)"
  (cd "$source_dir" && ./configure --prefix="$work/prefix" --enable-shared --disable-static --enable-gpl \
      --enable-libx264 --enable-libvpx --enable-libvidstab --disable-doc --disable-debug >"$work/configure.log" \
    && make -j"$(nproc)" >"$work/make.log" 2>&1 && make install >/dev/null) \
    || { tail -n 40 "$work"/*.log >&2; exit 1; }
  rm -rf "$cache.new" && mkdir -p "$cache.new/bin"
  cp "$work/prefix/bin/ffmpeg" "$cache.new/bin/"
  for library in $libraries; do cp -L "$work/prefix/lib/$library" "$cache.new/"; done
  # The libraries and the tool find each other in their own folder.
  patchelf --set-rpath '$ORIGIN' "$cache.new"/lib*.so.* "$cache.new/bin/ffmpeg"
  rm -rf "$cache" && mv "$cache.new" "$cache"
fi
mkdir -p "$target"
for library in $libraries; do cp "$cache/$library" "$target/"; done
cp "$cache/bin/ffmpeg" "$target/"
echo "fetch-ffmpeg: FFmpeg 7.1 libraries in $target"
