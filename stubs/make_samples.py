#!/usr/bin/env python3
"""Sample inputs for a run against the phone stand-in: IMAGE_DIR gets partition.mbn, the modem
images and the OS images (recovery.img = 20 bytes + a boot image); APP_DIR gets NPRG8650.hex
(Intel HEX, CRLF lines). Usage: stubs/make_samples.py IMAGE_DIR APP_DIR [--no-os]"""
import os
import struct
import sys


def record(rtype, offset, data):
    body = bytes([len(data), offset >> 8, offset & 0xFF, rtype]) + data
    return ":" + body.hex().upper() + "%02X" % (-sum(body) & 0xFF) + "\r\n"


def boot_image(kernel, ramdisk):
    header = b"ANDROID!" + struct.pack("<8I", len(kernel), 0x10008000, len(ramdisk), 0x11000000, 0, 0x10F00000, 0x10000100, 4096)
    pad = lambda b: b + bytes(-len(b) % 4096)
    return pad(header) + pad(kernel) + pad(ramdisk)


def main():
    images, app = sys.argv[1], sys.argv[2]
    os.makedirs(images, exist_ok=True)
    files = {"partition.mbn": 512, "dbl.mbn": 3000, "fsbl.mbn": 4000, "osbl.mbn": 5000, "amss.mbn": 120000,
             "appsboot.mbn": 3500, "dsp1.mbn": 6000}
    if "--no-os" not in sys.argv:
        files.update({"boot.img": 6000, "system.img": 8000, "userdata.img": 5000, "initlogo.rle": 4000,
                      "touch.bin": 3000, "dinfo.bin": 2000})
        with open(os.path.join(images, "recovery.img"), "wb") as f:
            f.write(os.urandom(20) + boot_image(os.urandom(5000), os.urandom(100)))
    for name, size in files.items():
        with open(os.path.join(images, name), "wb") as f:
            f.write(os.urandom(size))
    loader = os.urandom(3000)
    with open(os.path.join(app, "NPRG8650.hex"), "w", newline="") as f:
        f.write(record(4, 0, b"\x2A\x00"))
        for at in range(0, len(loader), 16):
            f.write(record(0, at, loader[at:at + 16]))
        f.write(record(1, 0, b""))


main()
