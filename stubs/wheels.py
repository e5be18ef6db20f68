#!/usr/bin/env python3
"""Stand-in for the package index: `wheels.py LOCK FOLDER` builds a wheel in FOLDER for each `name==version`
line of LOCK, from this machine's installed distribution of that exact version. Point pip at FOLDER with
PIP_FIND_LINKS=FOLDER and PIP_NO_INDEX=1."""
import base64
import hashlib
import importlib.metadata
import sys
import zipfile
from pathlib import Path


def build(name, version, folder):
    dist = importlib.metadata.distribution(name)
    if dist.version != version:
        sys.exit(f"{name}: this machine has {dist.version}, not {version}")
    stem = f"{dist.metadata['Name'].replace('-', '_')}-{version}"
    info = f"{stem}.dist-info"
    wheel = folder / f"{stem}-py3-none-any.whl"
    record = []
    with zipfile.ZipFile(wheel, "w", zipfile.ZIP_DEFLATED) as archive:
        def add(path, data):
            digest = base64.urlsafe_b64encode(hashlib.sha256(data).digest()).rstrip(b"=").decode()
            archive.writestr(path, data)
            record.append(f"{path},sha256={digest},{len(data)}")
        for file in dist.files:
            path = file.as_posix()
            if path.startswith("..") or "__pycache__" in path or path.endswith(".dist-info/RECORD") \
                    or Path(path).name in ("INSTALLER", "REQUESTED", "direct_url.json", "WHEEL"):
                continue
            add(path, file.read_binary())
        add(f"{info}/WHEEL", b"Wheel-Version: 1.0\nGenerator: wheels.py\nRoot-Is-Purelib: true\nTag: py3-none-any\n")
        archive.writestr(f"{info}/RECORD", "\n".join(record + [f"{info}/RECORD,,"]) + "\n")


if __name__ == "__main__":
    lock, folder = Path(sys.argv[1]), Path(sys.argv[2])
    folder.mkdir(parents=True, exist_ok=True)
    for line in lock.read_text().split():
        build(*line.split("=="), folder)
