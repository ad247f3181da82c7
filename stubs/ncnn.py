"""Stand-in for the ncnn inference library, which no registry here serves, for UpscaleWorker.py.

Only the members the worker calls. The net does no inference: it resizes each plane of its input
by the model's scale, x4 or x2, read from the model's file name.
"""
import os
import re

import numpy
from PIL import Image


def get_gpu_count():
    return 0


class Option:
    use_vulkan_compute = False


class Mat:
    def __init__(self, array):
        self.array = numpy.asarray(array, dtype=numpy.float32)

    def __array__(self, dtype=None, copy=None):
        return self.array


class Net:
    def __init__(self):
        self.opt = Option()
        self.scale = 1

    def load_param(self, path):
        self.scale = int(re.search(r"x(\d)", os.path.basename(path)).group(1))
        return 0 if os.path.isfile(path) else -1

    def load_model(self, path):
        return 0 if os.path.isfile(path) else -1

    def create_extractor(self):
        return Extractor(self.scale)


class Extractor:
    def __init__(self, scale):
        self.scale = scale
        self.blobs = {}

    def input(self, name, mat):
        self.blobs[name] = mat
        return 0

    def extract(self, name):
        planes = self.blobs["data"].array
        size = (planes.shape[2] * self.scale, planes.shape[1] * self.scale)
        return 0, Mat(numpy.stack([numpy.asarray(Image.fromarray(plane, "F").resize(size, Image.BICUBIC)) for plane in planes]))
