"""The private Python's own upkeep, run by DalroLix Setup as `python.exe runtime/private_python.py COMMAND`.
setup-state prints the state in runtime/state.json ("fetching", "ready", "failed", or "missing");
fetch installs the locked libraries into the Python that runs it, and records where that Python is."""
import json
import os
import subprocess
import sys
from pathlib import Path

HOME = Path(os.environ.get("LOCALAPPDATA") or Path.home() / "AppData" / "Local") / "DalroLix"
RUNTIME = HOME / "runtime"
LOCK = Path(__file__).resolve().parent.parent / "executor" / "requirements-windows.lock"


def record(state, output=""):
    RUNTIME.mkdir(parents=True, exist_ok=True)
    (RUNTIME / "state.json").write_text(json.dumps({"state": state, "output": output}), encoding="utf-8")


def setup_state():
    try:
        print(json.loads((RUNTIME / "state.json").read_text(encoding="utf-8"))["state"])
    except (OSError, ValueError, KeyError):
        print("missing")
    return 0


def fetch():
    record("fetching")
    pip = subprocess.run([sys.executable, "-m", "pip", "install", "-r", str(LOCK)],
                         capture_output=True, text=True)
    if pip.returncode != 0:
        record("failed", (pip.stdout + pip.stderr).strip())
        return 1
    (RUNTIME / "python-path.txt").write_text(sys.executable, encoding="utf-8")
    record("ready")
    return 0


if __name__ == "__main__":
    commands = {"setup-state": setup_state, "fetch": fetch}
    if len(sys.argv) != 2 or sys.argv[1] not in commands:
        print("usage: private_python.py setup-state|fetch", file=sys.stderr)
        sys.exit(2)
    sys.exit(commands[sys.argv[1]]())
