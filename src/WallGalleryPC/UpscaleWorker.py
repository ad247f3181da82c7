"""Upscales one image twice for ImageUpscaler: a PNG on stdin, a PNG on stdout.

python -B UpscaleWorker.py photo|art. "photo" runs realesrgan-x4plus and takes its result down
to 2x; "art" runs realesr-animevideov3-x2. The alpha channel is kept aside, resized and put back.
Any failure exits non-zero.
"""
import io
import os
import sys

import ncnn
import numpy
from PIL import Image

MODELS = {"photo": "realesrgan-x4plus", "art": "realesr-animevideov3-x2"}


def main():
    model = os.path.join(os.path.dirname(os.path.abspath(__file__)), "Dependencies", "Upscale", "models", MODELS[sys.argv[1]])
    image = Image.open(io.BytesIO(sys.stdin.buffer.read())).convert("RGBA")
    size = (image.width * 2, image.height * 2)
    net = ncnn.Net()
    net.opt.use_vulkan_compute = ncnn.get_gpu_count() > 0
    if net.load_param(model + ".param") != 0 or net.load_model(model + ".bin") != 0:
        raise RuntimeError("cannot load " + model)
    extractor = net.create_extractor()
    # The nets take planar RGB from 0 to 1.
    pixels = numpy.asarray(image.convert("RGB"), dtype=numpy.float32).transpose(2, 0, 1) / 255.0
    extractor.input("data", ncnn.Mat(numpy.ascontiguousarray(pixels)))
    status, output = extractor.extract("output")
    if status != 0:
        raise RuntimeError("inference failed")
    planes = numpy.clip(numpy.array(output).transpose(1, 2, 0) * 255.0 + 0.5, 0, 255).astype(numpy.uint8)
    result = Image.fromarray(planes, "RGB").resize(size, Image.LANCZOS)
    alpha = image.getchannel("A")
    if alpha.getextrema() != (255, 255):
        result.putalpha(alpha.resize(size, Image.LANCZOS))
    buffer = io.BytesIO()
    result.save(buffer, "PNG")
    sys.stdout.buffer.write(buffer.getvalue())


main()
