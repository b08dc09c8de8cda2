#!/usr/bin/env python3
"""Stocktake cloud stand-in (test only): the maker's /api/stocktake/* service that gives each shop a
public name for phone stocktaking, keeps the name's A record (the shop PC's LAN address) and the
_acme-challenge TXT record, hands out the ACME external-account binding, and takes certificate
reports. It is NOT a DNS server and NOT an ACME authority: records live in a JSON state file (and
GET /records shows them); the "directory" it returns is whatever --acme-directory names.

Listens on 127.0.0.1 only. Point the program at it with servers.json beside pos_app.exe:
    {"cloud": "http://127.0.0.1:8391"}
Every call is a POST whose JSON carries the till's identity (token | license | legacy_license |
trial_id); a call without one is refused with 401.

    python3 stocktake_cloud.py [--port 8391] [--zone stocktake.test] [--state stocktake-cloud.json]
        [--acme-directory URL] [--eab-kid KID --eab-hmac BASE64URL] [--renew-before-days 30]
"""
import argparse, base64, hashlib, hmac, ipaddress, json, os, threading
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LOCK = threading.Lock()


def b64url(data: bytes) -> str:
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode("ascii")


def b64url_decode(text: str) -> bytes:
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


def identity_of(body):
    """The till's identity as one stable string, or None (same priority as the program's CloudIdentity)."""
    if body.get("token"):
        return "token:" + str(body["token"])
    lic = body.get("license")
    if isinstance(lic, dict) and lic.get("payload"):
        return "license:" + str(lic["payload"])
    if body.get("legacy_license"):
        return "legacy:" + str(body["legacy_license"])
    if body.get("trial_id"):
        return "trial:" + str(body["trial_id"])
    return None


class Cloud:
    def __init__(self, args):
        self.args = args
        self.path = args.state
        self.state = {"shops": {}}
        if os.path.exists(self.path):
            with open(self.path, encoding="utf-8") as f:
                self.state = json.load(f)

    def save(self):
        tmp = self.path + ".tmp"
        with open(tmp, "w", encoding="utf-8") as f:
            json.dump(self.state, f, indent=2, ensure_ascii=False)
        os.replace(tmp, self.path)

    def shop(self, ident):
        """Each identity gets its own name under the zone, derived from the identity itself."""
        shops = self.state["shops"]
        if ident not in shops:
            label = "s" + hashlib.sha256(ident.encode("utf-8")).hexdigest()[:12]
            shops[ident] = {"name": f"{label}.{self.args.zone}", "a": None, "txt": [], "reports": []}
        return shops[ident]

    # ---- routes: each returns (status, json) ----
    def config(self, shop, body):
        return 200, {
            "name": shop["name"],
            "label": shop["name"].split(".")[0],
            "provider": "stand-in",
            "directory": self.args.acme_directory,
            "eab": bool(self.args.eab_kid),
            "contact": None,
            "renew_before_days": self.args.renew_before_days,
        }

    def dns_a(self, shop, body):
        try:
            ip = ipaddress.ip_address(str(body.get("ip", "")))
        except ValueError:
            return 400, {"error": "عنوانٌ غير صالح"}
        if ip.version != 4 or not (ip.is_private or ip in ipaddress.ip_network("100.64.0.0/10")) or ip.is_loopback:
            return 400, {"error": "العنوان ليس عنوان شبكةٍ داخلية"}
        changed = shop["a"] != str(ip)
        shop["a"] = str(ip)
        return 200, {"ok": True, "changed": changed, "name": shop["name"]}

    def dns_txt(self, shop, body):
        if body.get("clear") is True:
            shop["txt"] = []
            return 200, {"ok": True}
        value = body.get("value")
        if not isinstance(value, str) or not value or len(value) > 255:
            return 400, {"error": "قيمة السجلّ مطلوبة"}
        if value not in shop["txt"]:
            shop["txt"].append(value)
        return 200, {"ok": True, "fqdn": "_acme-challenge." + shop["name"]}

    def acme_eab(self, shop, body):
        """RFC 8555 §7.3.4: an HS256 JWS over the account's JWK, made with the EAB key."""
        if not self.args.eab_kid or not self.args.eab_hmac:
            return 404, {"error": "المصدّر لا يطلب ربط حساب"}
        jwk, url = body.get("jwk"), body.get("url")
        if not isinstance(jwk, dict) or not isinstance(url, str) or not url:
            return 400, {"error": "jwk و url مطلوبان"}
        protected = b64url(json.dumps({"alg": "HS256", "kid": self.args.eab_kid, "url": url},
                                      separators=(",", ":")).encode())
        payload = b64url(json.dumps(jwk, separators=(",", ":")).encode())
        sig = hmac.new(b64url_decode(self.args.eab_hmac), f"{protected}.{payload}".encode("ascii"),
                       hashlib.sha256).digest()
        return 200, {"eab": {"protected": protected, "payload": payload, "signature": b64url(sig)}}

    def report(self, shop, body):
        shop["reports"].append({
            "at": datetime.now(timezone.utc).isoformat(),
            "not_after": body.get("not_after"), "issuer": body.get("issuer"),
            "error": body.get("error"), "app_version": body.get("app_version"),
        })
        del shop["reports"][:-20]
        return 200, {"ok": True}


ROUTES = {
    "/api/stocktake/config": Cloud.config,
    "/api/stocktake/dns/a": Cloud.dns_a,
    "/api/stocktake/dns/txt": Cloud.dns_txt,
    "/api/stocktake/acme/eab": Cloud.acme_eab,
    "/api/stocktake/report": Cloud.report,
}


def make_handler(cloud):
    class Handler(BaseHTTPRequestHandler):
        def reply(self, status, obj):
            data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
            self.send_response(status)
            self.send_header("Content-Type", "application/json; charset=utf-8")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def do_GET(self):
            if self.path == "/records":
                with LOCK:
                    recs = {s["name"]: {"A": s["a"], "TXT": s["txt"], "reports": s["reports"]}
                            for s in cloud.state["shops"].values()}
                return self.reply(200, recs)
            self.reply(404, {"error": "not found"})

        def do_POST(self):
            route = ROUTES.get(self.path)
            if route is None:
                return self.reply(404, {"error": "not found"})
            try:
                length = int(self.headers.get("Content-Length") or 0)
                body = json.loads(self.rfile.read(length) or b"{}")
                if not isinstance(body, dict):
                    raise ValueError
            except ValueError:
                return self.reply(400, {"error": "JSON غير مفهوم"})
            ident = identity_of(body)
            if ident is None:
                return self.reply(401, {"error": "الجهاز بلا هويّة"})
            with LOCK:
                status, obj = route(cloud, cloud.shop(ident), body)
                cloud.save()
            self.reply(status, obj)

        def log_message(self, fmt, *a):
            print("stocktake-cloud:", fmt % a, flush=True)

    return Handler


def main():
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--port", type=int, default=8391)
    p.add_argument("--zone", default="stocktake.test")
    p.add_argument("--state", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "stocktake-cloud.json"))
    p.add_argument("--acme-directory", default="https://127.0.0.1:14000/dir")
    p.add_argument("--eab-kid", default="")
    p.add_argument("--eab-hmac", default="")
    p.add_argument("--renew-before-days", type=int, default=30)
    args = p.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), make_handler(Cloud(args)))
    print(f"stocktake-cloud stand-in on http://127.0.0.1:{args.port} (zone {args.zone})", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
