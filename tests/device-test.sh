#!/bin/bash
# Runs --tls-device-test as a user would, with stubs/adb for adb and the headset: bash
# tests/device-test.sh BUILD_DIR. The exe, Samples (two images) and Logs go into a temp folder,
# with the adb path that TlsSelfTest names linked to the stand-in under it. The job wants a LAN
# address, so it runs in a network namespace of its own whose veth holds 192.168.77.1; all
# traffic stays inside it, and the namespace is removed at the end.
set -eu
build=$(cd "$1" && pwd)
stubs=$(cd "$(dirname "$0")/../stubs" && pwd)
work=$(mktemp -d)
namespace=wallgallery-$$
trap 'ip netns del $namespace 2>/dev/null; rm -rf "$work"' EXIT
adb="$work/C:/Users/Public/Documents/WallGalleryDev/Unity/Editor/Data/PlaybackEngines/AndroidPlayer/SDK/platform-tools"
mkdir -p "$work/app" "$work/Samples" "$work/Logs" "$adb"
cp -r "$build"/. "$work/app/"
ln -s "$stubs/adb" "$adb/adb.exe"
ffmpeg -loglevel error -f lavfi -i color=red:s=320x240 -frames:v 1 "$work/Samples/red.png"
ffmpeg -loglevel error -f lavfi -i color=blue:s=240x320 -frames:v 1 "$work/Samples/blue.jpg"
ip netns add $namespace
ip -n $namespace link add veth0 type veth peer name veth1
ip -n $namespace addr add 192.168.77.1/24 dev veth0
for link in lo veth0 veth1; do ip -n $namespace link set $link up; done
status=0
(cd "$work" && ip netns exec $namespace mono app/WallGalleryPC.exe --tls-device-test) || status=$?
cat "$work/Logs/pc-tls-device.txt"; echo
[ $status -eq 0 ] && grep -q '^PASS' "$work/Logs/pc-tls-device.txt"
