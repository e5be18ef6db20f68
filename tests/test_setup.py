"""The two jobs, through the built DalroLixSetup.exe under Mono, started by stubs/start with the stand-ins."""
import json
import os
import re
import subprocess
import time

from conftest import STUBS


def start(scratch, *args, **env):
    return subprocess.Popen([STUBS / "start", *args], env=dict(os.environ, DALROLIX_SCRATCH=str(scratch), **env),
                            stdout=subprocess.PIPE, stderr=subprocess.DEVNULL, text=True)


def wait_for(log, words, seconds=120):
    for _ in range(seconds * 10):
        if log.exists() and words in log.read_text():
            return log.read_text()
        time.sleep(0.1)
    raise AssertionError(f"{words!r} not in {log}")


def test_wizard_from_welcome_to_ready(tmp_path, display):
    setup = start(tmp_path, DISPLAY=display)
    code = re.findall(r"DLX-\w+", setup.stdout.readline())[0]
    screen = dict(os.environ, DISPLAY=display)
    window = subprocess.run(["xdotool", "search", "--sync", "--name", "DalroLix Setup"], env=screen,
                            capture_output=True, text=True, timeout=60).stdout.split()[0]

    def xdotool(*args):
        subprocess.run(["xdotool", *args], env=screen, check=True)
        time.sleep(1)

    def primary():
        xdotool("mousemove", "--window", window, "540", "408", "click", "1")

    log = tmp_path / "AppData/Local/DalroLix/setup.log"
    primary()  # Welcome: Next
    primary()  # What setup will add: Install
    wait_for(log, "step whoami")
    time.sleep(1)
    xdotool("type", code)
    primary()  # Sign in
    assert "finished: ready: Everything works. This PC is signed in as Ada Example" in wait_for(log, "finished:")
    credential = json.loads((tmp_path / "AppData/Local/DalroLix/credential.json").read_text())
    assert credential["name"] == "Ada Example" and credential["token"]
    primary()  # Close
    assert setup.wait(30) == 0


def test_unattended_exit_codes(tmp_path, service):
    def unattended():
        return start(tmp_path, "--unattended").wait(300)

    assert unattended() == 5
    local = tmp_path / "AppData" / "Local"
    subprocess.run([local / "DalroLix/runtime/python/cpython-3.11.6-windows-x86_64-none/python.exe",
                    local / "DalroLix/setup/setup_steps.py", "redeem"], input="GOOD-1", text=True, check=True, env=dict(
        os.environ, LOCALAPPDATA=str(local),
        DALROLIX_SERVICE=service(tmp_path / "tokens.json", "GOOD-1:Ada Example:Example Ltd")))
    assert unattended() == 0
    (tmp_path / ".local/bin/claude.exe").unlink()
    assert unattended() == 4
