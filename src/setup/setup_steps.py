"""DalroLix Setup's steps, run by Setup with the private Python as `python.exe setup_steps.py STEP`:
plugin, whoami, redeem and check. What Setup hands a step comes on standard input. The last line printed
is the answer: {"ok": true|false, "said": "a sentence for the user"}."""
import json
import os
import subprocess
import sys
from pathlib import Path

sys.path.insert(0, str(Path(__file__).resolve().parent / "signin"))

MARKETPLACE = "https://git.dalrolix.example/dalrolix-marketplace.git"
PLUGIN = "dalrolix@dalrolix-marketplace"
PLUGINS = Path(os.environ.get("CLAUDE_CONFIG_DIR") or Path.home() / ".claude") / "plugins"
UNREACHABLE = "DalroLix's service could not be reached. Check the internet connection and run setup again."


def answer(ok, said):
    print(json.dumps({"ok": ok, "said": said}))
    return 0 if ok else 1


def plugin_recorded():
    try:
        return PLUGIN in (PLUGINS / "installed_plugins.json").read_text(encoding="utf-8")
    except OSError:
        return False


def plugin():
    claude = sys.stdin.read().strip()
    if not claude:
        return answer(False, "Claude isn't installed on this PC. Install Claude and open it once, then run setup again.")
    for args in (["marketplace", "add", MARKETPLACE], ["install", PLUGIN]):
        try:
            run = subprocess.run([claude, "plugin", *args], capture_output=True, text=True, timeout=600)
        except (OSError, subprocess.SubprocessError) as error:
            return answer(False, f"Claude could not be started ({error}). Run setup again.")
        print("claude plugin", *args, "->", run.returncode, run.stdout.strip(), run.stderr.strip())
        if run.returncode != 0:
            return answer(False, f"Claude could not add the DalroLix plugin ({run.stderr.strip()}). Run setup again.")
    known_marketplaces = PLUGINS / "known_marketplaces.json"
    try:
        known = json.loads(known_marketplaces.read_text(encoding="utf-8"))
        known["dalrolix-marketplace"]["autoUpdate"] = True
        known_marketplaces.write_text(json.dumps(known, indent=2), encoding="utf-8")
    except (OSError, ValueError, KeyError):
        return answer(False, "Claude did not record DalroLix's marketplace. Run setup again.")
    if not plugin_recorded():
        return answer(False, "Claude did not record the DalroLix plugin. Run setup again.")
    return answer(True, "The DalroLix plugin is added to Claude, set to keep itself up to date.")


def signed_in_as(person):
    return f"This PC is signed in as {person['name']} ({person['customer']})."


def who():
    """(True, a sentence naming whom this PC is signed in as), or (False, why not and what to do)."""
    import credential
    if not credential.load():
        return False, "This PC isn't signed in to DalroLix. Run setup again and type the code Dalmeno sent you."
    try:
        person = credential.whoami()
    except credential.requests.RequestException:
        return False, UNREACHABLE
    if not person:
        return False, "DalroLix no longer accepts this PC's sign-in. Run setup again and type a new code from Dalmeno."
    return True, signed_in_as(person)


def whoami():
    return answer(*who())


def redeem():
    import credential
    code = sys.stdin.read().strip()
    if not code:
        return answer(False, "Type the code Dalmeno sent you.")
    try:
        person, reason = credential.redeem(code)
    except credential.requests.RequestException:
        return answer(False, UNREACHABLE)
    if not person:
        return answer(False, reason)
    return answer(True, signed_in_as(person))


def check():
    try:
        import requests  # noqa: F401
    except ImportError:
        return answer(False, "The libraries DalroLix needs are missing. Run setup again.")
    if not plugin_recorded():
        return answer(False, "The DalroLix plugin isn't added to Claude. Run setup again.")
    ok, said = who()
    return answer(ok, "Everything works. " + said if ok else said)


if __name__ == "__main__":
    steps = {"plugin": plugin, "whoami": whoami, "redeem": redeem, "check": check}
    if len(sys.argv) != 2 or sys.argv[1] not in steps:
        print("usage: setup_steps.py plugin|whoami|redeem|check", file=sys.stderr)
        sys.exit(2)
    sys.exit(steps[sys.argv[1]]())
