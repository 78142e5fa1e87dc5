#!/usr/bin/env python3
"""Stand-in for the Centro de Control, the agent's back end: serves the receipts of a folder as print jobs on 127.0.0.1."""
import argparse, hashlib, json, os, re, secrets, uuid
from http.server import BaseHTTPRequestHandler, HTTPServer

parser = argparse.ArgumentParser()
parser.add_argument("--token", required=True)
parser.add_argument("--jobs", required=True, help="folder of receipts, one *.json file each")
parser.add_argument("--port", type=int, default=8765)
parser.add_argument("--latest", help="the agent version to warn about when the agent's differs")
parser.add_argument("--disabled", action="store_true")
args = parser.parse_args()
jobs = {}  # file name -> {id, hash, receipt, lease, started, state, file}
turn = 0


def scan():
    for name in sorted(os.listdir(args.jobs)):
        if name.endswith(".json") and name not in jobs:
            data = open(os.path.join(args.jobs, name), "rb").read()
            try:
                receipt = json.loads(data)
            except ValueError:
                continue
            jobs[name] = {"id": str(uuid.uuid4()), "hash": hashlib.sha256(data).hexdigest(), "receipt": receipt,
                          "lease": None, "started": False, "state": None, "file": name}


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, said):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)
        print(f"{self.path} -> {status} {said}", flush=True)

    def do_POST(self):
        global turn
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        if self.headers.get("Authorization") != "Bearer " + args.token:
            return self.answer(401, {"error": "Token no vinculado."}, "unknown token")
        if self.path == "/api/print-agent/poll":
            warning = None
            if args.latest and body.get("version") != args.latest:
                warning = f"Hay una versión nueva del agente: {args.latest}."
            scan()
            waiting = [j for j in jobs.values() if j["state"] is None]
            job = None
            if waiting and not args.disabled:
                j = waiting[turn % len(waiting)]
                turn += 1
                j["lease"] = secrets.token_hex(32)
                job = {"id": j["id"], "lease": j["lease"], "hash": j["hash"], "receipt": j["receipt"]}
            said = f"printer {body.get('printer')} {body.get('status')}, offered " + (job and j["file"] or "nothing")
            return self.answer(200, {"ok": True, "enabled": not args.disabled, "job": job, "warning": warning}, said)
        m = re.fullmatch(r"/api/print-agent/jobs/([^/]+)/(start|ack)", self.path)
        j = m and next((j for j in jobs.values() if j["id"] == m.group(1)), None)
        if not j:
            return self.answer(404, {"error": "Trabajo desconocido."}, "unknown job")
        if m.group(2) == "start":
            ok = body.get("lease") == j["lease"] and body.get("hash") == j["hash"] and not j["started"]
            j["started"] = j["started"] or ok
            return self.answer(200, {"ok": True, "authorized": ok}, f"{j['file']} " + ("authorized" if ok else "refused"))
        if body.get("lease") != j["lease"]:
            return self.answer(409, {"error": "El lease no es el vigente."}, f"{j['file']} stale lease")
        j["state"] = body.get("state")
        return self.answer(200, {"ok": True}, f"{j['file']} acknowledged as {j['state']}")

    def log_message(self, *_):
        pass


print(f"Centro de Control stand-in on http://127.0.0.1:{args.port}", flush=True)
HTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
