import json
import os
import subprocess
import sys

from conftest import STUBS, unpack


def steps(tmp_path, service=""):
    """A step runner over Setup's files in tmp_path, as Work.Step runs them: the answer's JSON line."""
    files = unpack(tmp_path / "DalroLix" / "setup")
    env = dict(os.environ, LOCALAPPDATA=str(tmp_path), CLAUDE_CONFIG_DIR=str(tmp_path / "claude"),
               DALROLIX_SERVICE=service)

    def step(name, given="", *python):
        ran = subprocess.run([sys.executable, *python, files / "setup_steps.py", name], input=given, env=env,
                             capture_output=True, text=True, cwd=files)
        return json.loads(ran.stdout.strip().splitlines()[-1])
    return step


def test_plugin_is_added_and_kept_up_to_date(tmp_path):
    step = steps(tmp_path)
    assert step("plugin", str(STUBS / "claude.exe"))["ok"]
    plugins = tmp_path / "claude" / "plugins"
    assert "dalrolix@dalrolix-marketplace" in json.loads((plugins / "installed_plugins.json").read_text())["plugins"]
    assert json.loads((plugins / "known_marketplaces.json").read_text())["dalrolix-marketplace"]["autoUpdate"] is True


def test_plugin_without_claude_or_with_a_failing_claude_is_not_ok(tmp_path):
    step = steps(tmp_path)
    missing = step("plugin", "")
    assert not missing["ok"] and "Claude isn't installed" in missing["said"]
    failing = tmp_path / "claude.exe"
    failing.write_text("#!/bin/sh\necho 'no network' >&2\nexit 1\n")
    failing.chmod(0o755)
    refused = step("plugin", str(failing))
    assert not refused["ok"] and "no network" in refused["said"]


def test_codes_are_redeemed_once_and_whoami_names_who(tmp_path, service):
    step = steps(tmp_path, service(tmp_path / "tokens.json", "GOOD-1:Ada Example:Example Ltd"))
    assert not step("whoami")["ok"]
    wrong = step("redeem", "WRONG-1")
    assert not wrong["ok"] and "isn't a code Dalmeno sent" in wrong["said"]
    assert step("redeem", "GOOD-1")["ok"]
    used = step("redeem", "GOOD-1")
    assert not used["ok"] and "already been used" in used["said"]
    assert step("whoami") == {"ok": True, "said": "This PC is signed in as Ada Example (Example Ltd)."}


def test_redeem_says_when_the_service_cant_be_reached(tmp_path):
    step = steps(tmp_path, "http://127.0.0.1:9")
    unreachable = step("redeem", "GOOD-1")
    assert not unreachable["ok"] and "could not be reached" in unreachable["said"]


def test_check_names_the_first_thing_wrong(tmp_path, service):
    step = steps(tmp_path, service(tmp_path / "tokens.json", "GOOD-1:Ada Example:Example Ltd"))
    assert "libraries" in step("check", "", "-S")["said"]
    assert "plugin isn't added" in step("check")["said"]
    step("plugin", str(STUBS / "claude.exe"))
    assert "isn't signed in" in step("check")["said"]
    step("redeem", "GOOD-1")
    assert step("check") == {"ok": True, "said": "Everything works. This PC is signed in as Ada Example (Example Ltd)."}
