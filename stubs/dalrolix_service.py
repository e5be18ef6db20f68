#!/usr/bin/env python3
"""Stand-in for the DalroLix sign-in service, on 127.0.0.1.
`dalrolix_service.py PORT TOKENS CODE:NAME:CUSTOMER ...`: each one-time code, and whom it belongs to. PORT 0 takes
a free port. TOKENS is a JSON file that keeps the credentials it issues, so they hold when it starts again.
It prints its address first: point DALROLIX_SERVICE at it.
POST /redeem {"code"} -> 200 {"token", "name", "customer"} (a code works once) or 403 {"error"};
GET /whoami with "Authorization: Bearer TOKEN" -> 200 {"name", "customer"} or 401."""
import json
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path

codes = {code: {"name": name, "customer": customer}
         for code, name, customer in (arg.split(":", 2) for arg in sys.argv[3:])}
used = set()
kept = Path(sys.argv[2])
tokens = json.loads(kept.read_text()) if kept.exists() else {}


class Service(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        if self.path != "/redeem":
            return self.answer(404, {"error": "not found"})
        code = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}").get("code", "")
        if code in used:
            return self.answer(403, {"error": "That code has already been used. Ask Dalmeno for a new one."})
        if code not in codes:
            return self.answer(403, {"error": "That isn't a code Dalmeno sent. Check it and type it again."})
        used.add(code)
        token = secrets.token_hex(16)
        tokens[token] = codes[code]
        kept.write_text(json.dumps(tokens))
        self.answer(200, dict(codes[code], token=token))

    def do_GET(self):
        if self.path != "/whoami":
            return self.answer(404, {"error": "not found"})
        who = tokens.get(self.headers.get("Authorization", "").removeprefix("Bearer "))
        if not who:
            return self.answer(401, {"error": "unknown credential"})
        self.answer(200, who)


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Service)
print(f"http://127.0.0.1:{server.server_port}", flush=True)
server.serve_forever()
