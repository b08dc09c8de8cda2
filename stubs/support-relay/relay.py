#!/usr/bin/env python3
# Stand-in for the remote-support relay (the agent's relay at its https base), for tests on this machine.
# Listens on 127.0.0.1 only. Speaks what 001_TorromexRemoteSupport's Relay and OperatorPipe speak:
#   POST /api/support/session/{open,extend,status,close,event}   JSON, x-support-sid + "Bearer <key>"
#   WS   /api/support/agent                    the agent's control link ({"t":"open","n":N}, ping/pong)
#   WS   /api/support/agent/stream?n=N          the agent's side of tunnel N
#   WS   /api/support/operator                  an operator connection (x-support-sid + "Bearer <ticket>")
#   POST /api/support/xfer/start                a transfer token from the operator's ticket ({xid?} -> xid, token, exp)
#   GET|DELETE /api/support/xfer/<xid>, PUT|GET|DELETE /api/support/xfer/<xid>/<name>
#                                               the transfer store (XferHttp), x-support-sid + "Bearer <token>"
#   GET  /api/support/stub/sessions            (stand-in only) the sessions with a ticket for each
# Sessions live in memory. Start: python3 relay.py [port]  (0 or none = a free port; the first line printed
# is "relay http://127.0.0.1:<port>").
import base64, hashlib, hmac, json, os, secrets, socket, struct, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

OPEN_SEC, EXTEND_SEC, MAX_AHEAD_SEC = 7200, 3600, 10800
SECRET = secrets.token_bytes(32)
lock = threading.Lock()
sessions = {}          # sid -> dict(key, auth, meta, expires, closed, events, control, next_n, waiting, xfer)


def ticket_for(sid, exp):
    sig = base64.urlsafe_b64encode(hmac.new(SECRET, (sid + "." + str(exp)).encode(), hashlib.sha256).digest()).decode()
    return str(exp) + "." + sig.rstrip("=")[:43]


def ticket_ok(sid, ticket):
    try:
        exp = int(ticket.split(".", 1)[0])
    except ValueError:
        return False
    return exp > time.time() and hmac.compare_digest(ticket_for(sid, exp), ticket)


# ------------------------------------------------------------------ WebSocket frames (RFC 6455)

def ws_read(sock):
    """One message as (opcode, bytes); None when the peer is gone or closed."""
    def exact(n):
        b = b""
        while len(b) < n:
            part = sock.recv(n - len(b))
            if not part:
                raise EOFError
            b += part
        return b
    data, first_op = b"", None
    try:
        while True:
            h = exact(2)
            fin, op, masked, ln = h[0] & 0x80, h[0] & 0x0F, h[1] & 0x80, h[1] & 0x7F
            if ln == 126:
                ln = struct.unpack(">H", exact(2))[0]
            elif ln == 127:
                ln = struct.unpack(">Q", exact(8))[0]
            mask = exact(4) if masked else b"\0\0\0\0"
            body = bytearray(exact(ln))
            for i in range(ln):
                body[i] ^= mask[i % 4]
            if op == 8:
                return None
            if op == 9:
                ws_send(sock, bytes(body), 10)
                continue
            if op == 10:
                continue
            if first_op is None:
                first_op = op
            data += bytes(body)
            if fin:
                return first_op, data
    except (EOFError, OSError):
        return None


def ws_send(sock, data, op):
    n = len(data)
    head = bytes([0x80 | op])
    head += bytes([n]) if n < 126 else (bytes([126]) + struct.pack(">H", n) if n < 65536 else bytes([127]) + struct.pack(">Q", n))
    sock.sendall(head + data)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("relay: " + (fmt % args) + "\n")

    def reply(self, status, obj):
        body = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def bearer(self):
        a = self.headers.get("Authorization") or ""
        return a[7:] if a.startswith("Bearer ") else None

    def session(self):
        """The caller's live session, or an error status."""
        sid = self.headers.get("x-support-sid")
        with lock:
            s = sessions.get(sid)
        if s is None or not hmac.compare_digest(s["key"], self.bearer() or ""):
            return None, 401
        if s["closed"] or s["expires"] <= time.time():
            return None, 410
        return s, 200

    # -------------------------------------------------------------- session calls

    def do_POST(self):
        n = int(self.headers.get("Content-Length") or 0)
        try:
            body = json.loads(self.rfile.read(n) or b"{}")
        except ValueError:
            return self.reply(400, {"error": "bad json"})
        verb = urlparse(self.path).path.rsplit("/", 1)[-1]
        if urlparse(self.path).path == "/api/support/xfer/start":
            return self.xfer_start(body)
        if not urlparse(self.path).path.startswith("/api/support/session/"):
            return self.reply(404, {"error": "not_found"})
        now = time.time()
        if verb == "open":
            if not isinstance(body.get("auth"), dict) or not body["auth"]:
                return self.reply(401, {"error": "identity required"})
            sid, key = secrets.token_hex(16), base64.urlsafe_b64encode(secrets.token_bytes(32)).decode().rstrip("=")
            with lock:
                sessions[sid] = dict(key=key, auth=body["auth"], meta=body.get("meta") or {}, expires=now + OPEN_SEC,
                                     closed=None, events=[], control=None, next_n=1, waiting={}, xfer={})
            return self.reply(200, {"sid": sid, "key": key, "ttl_sec": OPEN_SEC})
        s, status = self.session()
        if s is None:
            return self.reply(status, {"error": "unauthorized" if status == 401 else "ended"})
        if verb == "extend":
            s["expires"] = min(s["expires"] + EXTEND_SEC, now + MAX_AHEAD_SEC)
            return self.reply(200, {"ttl_sec": int(s["expires"] - now)})
        if verb == "status":
            return self.reply(200, {"open": True, "ttl_sec": int(s["expires"] - now)})
        if verb == "close":
            s["closed"] = body.get("reason") or "closed"
            return self.reply(200, {"ok": True})
        if verb == "event":
            s["events"].append({k: body.get(k) for k in ("kind", "from", "via", "at")})
            return self.reply(200, {"ok": True})
        return self.reply(404, {"error": "not_found"})

    # -------------------------------------------------------------- WebSockets and the stand-in's listing

    def do_GET(self):
        u = urlparse(self.path)
        if u.path == "/api/support/stub/sessions":
            now = time.time()
            with lock:
                out = [{"sid": sid, "ticket": ticket_for(sid, int(now) + 3600), "open": not s["closed"] and s["expires"] > now,
                        "closed": s["closed"], "ttl_sec": max(0, int(s["expires"] - now)), "meta": s["meta"],
                        "events": s["events"], "linked": s["control"] is not None,
                        "xfer_blobs": sum(map(len, s["xfer"].values()))} for sid, s in sessions.items()]
            return self.reply(200, out)
        if u.path.startswith("/api/support/xfer/"):
            return self.xfer("GET")
        if (self.headers.get("Upgrade") or "").lower() != "websocket":
            return self.reply(404, {"error": "not_found"})
        sid = self.headers.get("x-support-sid")
        with lock:
            s = sessions.get(sid)
        if u.path == "/api/support/operator":
            if s is None or not ticket_ok(sid, self.bearer() or "") or s["closed"] or s["expires"] <= time.time():
                return self.reply(401, {"error": "unauthorized"})
        else:
            s, status = self.session()
            if s is None:
                return self.reply(status, {"error": "unauthorized"})
        accept = base64.b64encode(hashlib.sha1((self.headers["Sec-WebSocket-Key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11").encode()).digest()).decode()
        self.send_response(101)
        self.send_header("Upgrade", "websocket")
        self.send_header("Connection", "Upgrade")
        self.send_header("Sec-WebSocket-Accept", accept)
        self.end_headers()
        self.wfile.flush()
        self.close_connection = True
        sock = self.connection
        if u.path == "/api/support/agent":
            self.control(s, sock)
        elif u.path == "/api/support/agent/stream":
            n = int((parse_qs(u.query).get("n") or ["0"])[0])
            with lock:
                slot = s["waiting"].get(n)
            if slot is not None:
                slot["agent"] = sock
                slot["ready"].set()
                slot["done"].wait()
        elif u.path == "/api/support/operator":
            self.operator(s, sock)

    # -------------------------------------------------------------- the transfer store (XferHttp)

    def xfer_start(self, body):
        """A token for one transfer of this session, minted from the operator's ticket and ending with it."""
        sid, ticket = self.headers.get("x-support-sid") or "", self.bearer() or ""
        with lock:
            s = sessions.get(sid)
        if s is None or not ticket_ok(sid, ticket):
            return self.reply(401, {"error": "unauthorized"})
        if s["closed"] or s["expires"] <= time.time():
            return self.reply(410, {"error": "ended"})
        xid = body.get("xid") or secrets.token_hex(16)
        if not isinstance(xid, str) or len(xid) != 32 or xid.strip("0123456789abcdef"):
            return self.reply(400, {"error": "bad xid"})
        exp = int(ticket.split(".", 1)[0])
        return self.reply(200, {"xid": xid, "token": ticket_for(sid + "/" + xid, exp), "exp": exp})

    def xfer(self, method):
        """The blobs of transfer <xid>, kept per session; each call carries that transfer's token."""
        data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        path = urlparse(self.path).path
        parts = path.split("/")[4:]
        if not path.startswith("/api/support/xfer/") or len(parts) not in (1, 2) or (len(parts) == 1 and method == "PUT"):
            return self.reply(404, {"error": "not_found"})
        sid, xid, name = self.headers.get("x-support-sid") or "", parts[0], (parts[1:] or [None])[0]
        with lock:
            s = sessions.get(sid)
        if s is None or not ticket_ok(sid + "/" + xid, self.bearer() or ""):
            return self.reply(401, {"error": "unauthorized"})
        if s["closed"] or s["expires"] <= time.time():
            return self.reply(410, {"error": "ended"})
        with lock:
            blobs = s["xfer"].setdefault(xid, {}) if method == "PUT" else s["xfer"].get(xid, {})
            if name is None:
                out = {"names": sorted(blobs)} if method == "GET" else {"ok": True, "deleted": len(s["xfer"].pop(xid, {}))}
            elif method == "PUT":
                blobs[name], out = data, {"ok": True, "size": len(data)}
            else:
                out = blobs.get(name) if method == "GET" else blobs.pop(name, None)
        if name is None or method == "PUT":
            return self.reply(200, out)
        if out is None:
            return self.reply(404, {"error": "not_found"})
        if method == "DELETE":
            return self.reply(200, {"ok": True})
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(out)))
        self.end_headers()
        self.wfile.write(out)

    def do_PUT(self):
        return self.xfer("PUT")

    def do_DELETE(self):
        return self.xfer("DELETE")

    def control(self, s, sock):
        with lock:
            old, s["control"] = s["control"], (sock, threading.Lock())
        while True:
            m = ws_read(sock)
            if m is None:
                break
            if m[0] == 1:
                try:
                    t = json.loads(m[1].decode()).get("t")
                except ValueError:
                    t = None
                if t == "ping":
                    with s["control"][1]:
                        ws_send(sock, b'{"t":"pong"}', 1)
        with lock:
            if s["control"] and s["control"][0] is sock:
                s["control"] = None

    def operator(self, s, sock):
        """Asks the agent for tunnel n, then carries bytes both ways until either side ends."""
        with lock:
            n, s["next_n"] = s["next_n"], s["next_n"] + 1
            slot = s["waiting"][n] = {"ready": threading.Event(), "done": threading.Event(), "agent": None}
            ctl = s["control"]
        if ctl is None:
            ws_send(sock, b"", 8)
            return
        with ctl[1]:
            ws_send(ctl[0], json.dumps({"t": "open", "n": n}).encode(), 1)
        if not slot["ready"].wait(15):
            ws_send(sock, b"", 8)
            return
        agent = slot["agent"]

        def pump(src, dst):
            while True:
                m = ws_read(src)
                if m is None:
                    break
                try:
                    ws_send(dst, m[1], 2)
                except OSError:
                    break
            for x in (src, dst):
                try:
                    ws_send(x, b"", 8)
                    x.shutdown(socket.SHUT_RDWR)
                except OSError:
                    pass
        t = threading.Thread(target=pump, args=(agent, sock), daemon=True)
        t.start()
        pump(sock, agent)
        t.join(5)
        slot["done"].set()
        with lock:
            s["waiting"].pop(n, None)


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 0
    srv = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    srv.daemon_threads = True
    print("relay http://127.0.0.1:%d" % srv.server_address[1], flush=True)
    srv.serve_forever()


if __name__ == "__main__":
    main()
