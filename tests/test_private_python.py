import json
import os
import subprocess
import sys

from conftest import REPO, STUBS, unpack


def private_python(tmp_path):
    """Home/setup laid out as Setup lays it, and the Python that the uv stand-in puts in Home/runtime."""
    home = tmp_path / "DalroLix"
    env = dict(os.environ, LOCALAPPDATA=str(tmp_path), UV_PYTHON_INSTALL_DIR=str(home / "runtime" / "python"),
               PIP_FIND_LINKS=str(tmp_path / "wheels"), PIP_NO_INDEX="1")
    subprocess.run([STUBS / "uv.exe", "python", "install", "3.11.6", "--no-bin", "--no-registry"], env=env, check=True)
    subprocess.run([sys.executable, STUBS / "wheels.py", REPO / "src/executor/requirements-windows.lock",
                    tmp_path / "wheels"], check=True)
    python = home / "runtime/python/cpython-3.11.6-windows-x86_64-none/python.exe"
    return python, unpack(home / "setup") / "runtime/private_python.py", env


def state(tmp_path):
    return json.loads((tmp_path / "DalroLix/runtime/state.json").read_text())["state"]


def test_fetch_makes_the_private_python_ready(tmp_path):
    python, script, env = private_python(tmp_path)
    assert subprocess.run([python, script, "setup-state"], env=env, capture_output=True, text=True).stdout == "missing\n"
    assert subprocess.run([python, script, "fetch"], env=env).returncode == 0
    assert state(tmp_path) == "ready"
    recorded = (tmp_path / "DalroLix/runtime/python-path.txt").read_text()
    ran = subprocess.run([python, "-c", "import requests, sys; print(sys.executable)"], capture_output=True, text=True)
    assert ran.stdout.strip() == recorded and recorded.startswith(str(python.parent))


def test_fetch_fails_on_a_lock_line_that_cant_be_had(tmp_path):
    python, script, env = private_python(tmp_path)
    (script.parent.parent / "executor/requirements-windows.lock").write_text("no-such-library==1.0\n")
    assert subprocess.run([python, script, "fetch"], env=env, capture_output=True).returncode == 1
    assert state(tmp_path) == "failed"
