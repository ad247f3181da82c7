#!/bin/sh
# Makes legacy.avi, legacy.wmv and legacy.flv in DIR with Debian's ffmpeg, for --transcode-test DIR:
# 60 s each, the picture red for the first 30 s and blue after.
set -e
mkdir -p "$1"
for name in legacy.avi legacy.wmv legacy.flv; do
    ffmpeg -y -loglevel error -f lavfi -i color=red:s=320x240:r=25:d=30 -f lavfi -i color=blue:s=320x240:r=25:d=30 \
        -filter_complex "[0:v][1:v]concat=n=2:v=1[v]" -map "[v]" "$1/$name"
done
