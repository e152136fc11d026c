#!/usr/bin/env python3
"""Stand-in for the vendor's telemetry endpoint (https://vendor.example/gluesync-trials/telemetry):
listens on 127.0.0.1 only, stores each POSTed body as <n>.json in a folder, answers 204.
Point a run at it with GLUESYNC_TELEMETRY_URL=http://127.0.0.1:<port>/telemetry (stubs/host.sh does).
Usage: telemetry-receiver.py [--port 8765] [--dir telemetry-received]"""
import argparse, os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, default=8765)
ap.add_argument("--dir", default="telemetry-received")
opts = ap.parse_args()
os.makedirs(opts.dir, exist_ok=True)


class Receiver(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        n = len([f for f in os.listdir(opts.dir) if f.endswith(".json")]) + 1
        path = os.path.join(opts.dir, "%04d.json" % n)
        with open(path, "wb") as f:
            f.write(body)
        print("POST %s: %d bytes -> %s" % (self.path, len(body), path), flush=True)
        self.send_response(204)
        self.end_headers()

    def log_message(self, *args):
        pass


print("telemetry receiver on http://127.0.0.1:%d/telemetry, bodies in %s" % (opts.port, os.path.abspath(opts.dir)), flush=True)
ThreadingHTTPServer(("127.0.0.1", opts.port), Receiver).serve_forever()
