#!/bin/bash
# The test command: builds, runs the program's own checks (--self-test, --upscale-test with the
# stand-in runtime, --tls-device-test with the adb stand-in) and the xunit tests, then prints
# "N passed, N failed". Exits non-zero on any failure.
set -u
cd "$(dirname "$0")/.."
dotnet build tests/WallGalleryPC.Tests.csproj -c Release -nologo -v q || exit 1
exe=src/WallGalleryPC/bin/Release/net48 tests=tests/bin/Release/net48
bash stubs/upscale-runtime.sh $exe && bash stubs/upscale-runtime.sh $tests && bash stubs/ffmpeg-runtime.sh $tests || exit 1
passed=0 failed=0
check() { # name, report, command...
    local name=$1 report=$2; shift 2
    rm -f "$report"
    if "$@" && grep -q '^PASS' "$report"; then passed=$((passed + 1)); echo "PASS $name"; else failed=$((failed + 1)); echo "FAIL $name"; fi
    cat "$report"; echo
}
check self-test $exe/self-test.txt xvfb-run -a mono $exe/WallGalleryPC.exe --self-test
check upscale-test $exe/upscale-test.txt mono $exe/WallGalleryPC.exe --upscale-test
check tls-device-test /tmp/wallgallery-device.txt bash -c "bash tests/device-test.sh $exe > /tmp/wallgallery-device.txt"
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" $tests/WallGalleryPC.Tests.dll -noshadow | tee /tmp/wallgallery-xunit.txt
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*' /tmp/wallgallery-xunit.txt | tail -1)
read -r total errors failures <<< "$(echo "$summary" | tr -dc '0-9 ' | tr -s ' ')"
[ -n "$summary" ] || { total=1 errors=1 failures=0; }
passed=$((passed + total - errors - failures)) failed=$((failed + errors + failures))
echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
