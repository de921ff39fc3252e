#!/usr/bin/env python3
"""Stand-in for the Spine editor's command line (Spine.com): -u VERSION -i PROJECT.spine -o OUTDIR -e json+pack.
It does not read the project: it packs the .png files beside it, one atlas page each, and writes a
skeleton with one slot per image for the chosen editor version (a file in ~/Spine/updates)."""
import argparse, json, os, shutil, struct, sys

parser = argparse.ArgumentParser()
parser.add_argument("-u", dest="version")
parser.add_argument("-i", dest="input", required=True)
parser.add_argument("-o", dest="output", required=True)
parser.add_argument("-e", dest="export", required=True)
args = parser.parse_args()

updates = os.path.join(os.path.expanduser("~"), "Spine", "updates")
installed = sorted(os.listdir(updates) if os.path.isdir(updates) else [],
                   key=lambda v: [int(p) if p.isdigit() else 0 for p in v.split("-")[0].split(".")])
version = args.version or (installed[-1] if installed else None)
if version not in installed:
    print("Spine %s is not installed in %s" % (version or "(any version)", updates))
    sys.exit(1)

project = os.path.dirname(os.path.abspath(args.input))
name = os.path.splitext(os.path.basename(args.input))[0]
os.makedirs(args.output, exist_ok=True)
images = sorted(os.path.join(d, f) for d, _, fs in os.walk(project) for f in fs if f.lower().endswith(".png"))

def write(path, text):
    with open(path, "w", encoding="utf-8") as f:
        f.write(text)
    print(path)

atlas, slots, attachments = [], [], {}
for image in images:
    with open(image, "rb") as f:
        width, height = struct.unpack(">II", f.read(24)[16:24])
    page = os.path.basename(image)
    region = os.path.splitext(page)[0]
    shutil.copyfile(image, os.path.join(args.output, page))
    print(os.path.join(args.output, page))
    atlas += ["", page, "size: %d,%d" % (width, height), "format: RGBA8888", "filter: Linear,Linear", "repeat: none",
              region, "  rotate: false", "  xy: 0, 0", "  size: %d, %d" % (width, height),
              "  orig: %d, %d" % (width, height), "  offset: 0, 0", "  index: -1"]
    slots.append({"name": region, "bone": "root", "attachment": region})
    attachments[region] = {region: {"width": width, "height": height}}
if images:
    write(os.path.join(args.output, name + ".atlas"), "\n".join(atlas) + "\n")

skeleton = {
    "skeleton": {"spine": version},
    "bones": [{"name": "root"}],
    "slots": slots,
    "skins": [{"name": "default", "attachments": attachments}],
    "animations": {"animation": {"bones": {"root": {"rotate": [{"time": 0, "value": 0}, {"time": 1, "value": 360}]}}}},
}
write(os.path.join(args.output, name + ".json"), json.dumps(skeleton, indent=2))
