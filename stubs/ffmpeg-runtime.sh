#!/bin/sh
# Stand-in for the video conversion add-on (BtbN's LGPL shared FFmpeg 8.1 for Windows), laid out
# beside a built exe: bash ffmpeg-runtime.sh DIR. ffmpeg.exe and ffprobe.exe are links to Debian's
# ffmpeg and ffprobe, a GPL build, so the code runs as far as VideoTranscoder's licence check and
# the check refuses it. Conversion itself needs the approved runtime.
set -e
target="$1/Dependencies/FFmpeg/ffmpeg-n8.1-latest-win64-lgpl-shared-8.1/bin"
mkdir -p "$target"
ln -sf "$(command -v ffmpeg)" "$target/ffmpeg.exe"
ln -sf "$(command -v ffprobe)" "$target/ffprobe.exe"
