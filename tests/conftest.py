"""What the tests share: Setup's files laid out as Work.Unpack lays them, the DalroLix service stand-in, and
a display for the window."""
import os
import shutil
import subprocess
from pathlib import Path

import pytest

REPO = Path(__file__).resolve().parent.parent
STUBS = REPO / "stubs"


def unpack(files):
    """Copies the files that Setup embeds into FILES, where Work.Unpack would write them."""
    for source in ("setup/setup_steps.py", "runtime/private_python.py", "executor/requirements-windows.lock",
                   "signin/credential.py"):
        target = files / source.removeprefix("setup/")
        target.parent.mkdir(parents=True, exist_ok=True)
        shutil.copy(REPO / "src" / source, target)
    return files


@pytest.fixture
def service():
    """Starts the service stand-in: service(tokens_file, "CODE:NAME:CUSTOMER", ...) gives its address."""
    started = []

    def start(tokens, *codes):
        process = subprocess.Popen(["python3", STUBS / "dalrolix_service.py", "0", tokens, *codes],
                                   stdout=subprocess.PIPE, stderr=subprocess.DEVNULL, text=True)
        started.append(process)
        return process.stdout.readline().strip()

    yield start
    for process in started:
        process.kill()


@pytest.fixture(scope="session")
def display():
    """A display of Xvfb's own, for DalroLix Setup's window and xdotool."""
    read, write = os.pipe()
    xvfb = subprocess.Popen(["Xvfb", "-displayfd", str(write), "-screen", "0", "1024x768x24"],
                            pass_fds=[write], stderr=subprocess.DEVNULL)
    os.close(write)
    with os.fdopen(read) as answer:
        number = answer.readline().strip()
    yield ":" + number
    xvfb.kill()
