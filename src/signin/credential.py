"""This PC's sign-in to DalroLix: the credential kept in %LOCALAPPDATA%\\DalroLix\\credential.json, and the
DalroLix service that issues it for a one-time code and confirms it. SERVICE: env DALROLIX_SERVICE, else
the product's address."""
import json
import os
from pathlib import Path

import requests

SERVICE = os.environ.get("DALROLIX_SERVICE") or "https://dalrolix.example"
HOME = Path(os.environ.get("LOCALAPPDATA") or Path.home() / "AppData" / "Local") / "DalroLix"
FILE = HOME / "credential.json"


def load():
    try:
        return json.loads(FILE.read_text(encoding="utf-8"))
    except (OSError, ValueError):
        return None


def save(credential):
    HOME.mkdir(parents=True, exist_ok=True)
    FILE.write_text(json.dumps(credential), encoding="utf-8")


def redeem(code):
    """Exchanges a one-time code for a credential and saves it: (credential, None), or (None, the service's reason)."""
    reply = requests.post(SERVICE + "/redeem", json={"code": code}, timeout=30)
    if reply.status_code == 403:
        return None, reply.json().get("error", "The code was refused.")
    reply.raise_for_status()
    credential = reply.json()
    save(credential)
    return credential, None


def whoami():
    """Whom the service says the saved credential belongs to ({"name", "customer"}), or None."""
    credential = load()
    if not credential:
        return None
    reply = requests.get(SERVICE + "/whoami", headers={"Authorization": "Bearer " + credential.get("token", "")},
                         timeout=30)
    if reply.status_code == 401:
        return None
    reply.raise_for_status()
    return reply.json()
