#!/usr/bin/env python3
"""Licence-server stand-in for 002_posapp: a plain local server that ALWAYS REFUSES.

It answers the app's /api/license/* calls on 127.0.0.1 only and grants nothing: no trial, no
activation, no licence. It is not the vendor's server and signs nothing.
  POST /api/license/trial     body {nonce, edition, device, app_version, fingerprint{cpu,mb,disk}}
                              -> 400 when the body is malformed, else 403 {"error": "...موقوفة..."}
                              (the app reads this as "trial stopped" and locks until activation)
  POST /api/license/profile   body {token | trial_id+fingerprint, business_name, phone} -> 400 / 403
  POST /api/license/activate  body {code, ...} -> 400 / 403 {"error": "..."}
  POST /api/license/report    body {...} -> 400 / 403
  anything else               -> 404
Every request is logged to stderr.

Start:  python3 stubs/license-server/license_server.py [--port 8377]
Point the app at it: servers.json beside pos_app.exe: {"license": "http://127.0.0.1:8377"}
"""
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REQUIRED = {
    "/api/license/trial": ("nonce", "edition", "fingerprint"),
    "/api/license/profile": ("business_name", "phone"),
    "/api/license/activate": ("code",),
    "/api/license/report": (),
}
REFUSALS = {
    "/api/license/trial": "التجربة موقوفة على هذا الخادم المحلي",
    "/api/license/profile": "لا ترخيص ولا تجربة لهذا الجهاز",
    "/api/license/activate": "كود التفعيل مرفوض",
    "/api/license/report": "البلاغ مرفوض",
}


class Handler(BaseHTTPRequestHandler):
    def _send(self, code, obj):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        self._send(404, {"error": "not found"})

    def do_POST(self):
        path = self.path.split("?", 1)[0]
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        if path not in REQUIRED:
            return self._send(404, {"error": "not found"})
        try:
            body = json.loads(raw.decode("utf-8") or "null")
        except (UnicodeDecodeError, json.JSONDecodeError):
            return self._send(400, {"error": "invalid json"})
        if not isinstance(body, dict):
            return self._send(400, {"error": "body must be an object"})
        missing = [k for k in REQUIRED[path] if k not in body]
        if path == "/api/license/profile" and not (body.get("token") or body.get("trial_id")):
            missing.append("token|trial_id")
        if missing:
            return self._send(400, {"error": "missing: " + ", ".join(missing)})
        self._send(403, {"error": REFUSALS[path], "licensed": False})

    def log_message(self, fmt, *args):
        sys.stderr.write("license-stand-in: " + (fmt % args) + "\n")


def main():
    port = 8377
    if "--port" in sys.argv:
        port = int(sys.argv[sys.argv.index("--port") + 1])
    srv = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"licence stand-in (always refuses) on http://127.0.0.1:{srv.server_address[1]}", flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
