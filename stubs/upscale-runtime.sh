#!/bin/sh
# Stand-in for the AI upscaling add-on (the embedded Windows Python 3.13 with ncnn, numpy and
# Pillow, and the Real-ESRGAN models), laid out beside a built exe: bash upscale-runtime.sh DIR.
# runtime/python.exe runs Debian's python3 (python3-numpy, python3-pil) with stubs/ncnn.py on its
# path; the model files are blank placeholders.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
target="$1/Dependencies/Upscale"
mkdir -p "$target/runtime" "$target/models"
printf '#!/bin/sh\nPYTHONPATH="%s" exec /usr/bin/python3 "$@"\n' "$stubs" > "$target/runtime/python.exe"
chmod +x "$target/runtime/python.exe"
for model in realesrgan-x4plus realesr-animevideov3-x2; do : > "$target/models/$model.param"; : > "$target/models/$model.bin"; done
