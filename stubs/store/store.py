#!/usr/bin/env python3
"""Stand-in for the CydeMex store and its licence server, for a machine that cannot reach them.

One local HTTP server answers every question the program asks them, written from the
program's side of the protocol. It holds no purchase, no account, no signing key and no
certificate, so:

  * the licence server (under /license/v1/) refuses: activate, deactivate and the store
    certificate are refused, the weekly status check is told the purchase is unknown, and a
    publisher's pack registration is refused;
  * the store answers "unpaid" (402, error "unpaid") to every purchase, download,
    activation, sign-in and setup question: /wp-json/veltevik-store/v1/activate,
    /studio/*, /data/parent/*, /data/unlock, /data/file, /setup/<uuid>, /setup/submit;
  * the data manifest lists no packs; the public data status (/data/status) names the current
    28-day cycle, its expiry and the next cycle, computed from today's date by the cycle rule the
    program uses (cycles start every 28 days from 2026-10-29, numbered YYNN within their year).

Nothing it sends verifies, so nothing it sends unlocks, activates or raises anything.

Usage:  python3 stubs/store/store.py [--port N]      (default 8398, listens on 127.0.0.1)
Point the program at it through the settings it already reads:
  VELTEVIK_DATA_BASE=http://127.0.0.1:N/                          (the data store, Studio tiers)
  --activate pack.sisx --account a@b --endpoint http://127.0.0.1:N/wp-json/veltevik-store/v1/activate
  licence server base url http://127.0.0.1:N/license/v1/          (the publish window's service address,
                                                                   the baseUrl argument of the clients)
"""

import argparse
import json
import sys
from datetime import date, datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

LICENSE = "/license/v1/"
ACTIVATE = "/wp-json/veltevik-store/v1/activate"
CYCLE_ANCHOR = date(2026, 10, 29)


def cycle_start(day):
    return CYCLE_ANCHOR + timedelta(days=28 * ((day - CYCLE_ANCHOR).days // 28))


def cycle_id(start):
    sequence, earlier = 1, start - timedelta(days=28)
    while earlier.year == start.year:
        sequence, earlier = sequence + 1, earlier - timedelta(days=28)
    return "%02d%02d" % (start.year % 100, sequence)


def data_status(today):
    start = cycle_start(today)
    following = start + timedelta(days=28)
    return {"currentCycle": cycle_id(start), "currentEffective": start.isoformat(),
            "currentExpires": following.isoformat(), "nextCycle": cycle_id(following),
            "nextEffective": following.isoformat(), "source": "store stand-in"}


def read_json(handler):
    length = int(handler.headers.get("Content-Length") or 0)
    if length <= 0:
        return {}
    try:
        body = json.loads(handler.rfile.read(length).decode("utf-8"))
        return body if isinstance(body, dict) else {}
    except (ValueError, UnicodeDecodeError):
        return {}


class Store(BaseHTTPRequestHandler):
    server_version = "StoreStandIn/1"

    def send(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def unpaid(self, message, **extra):
        self.send(402, dict(ok=False, error="unpaid", reason="unpaid", message=message, **extra))

    def refused(self, message, status=403):
        self.send(status, {"ok": False, "error": "refused", "reason": "refused", "message": message})

    def not_found(self):
        self.send(404, {"ok": False, "error": "not_found", "reason": "not_found",
                        "message": "No such address on this store: " + urlsplit(self.path).path})

    # ----- licence server -----

    def license_server(self, method, path, body):
        if method == "GET" and path == "certificate":
            return self.refused("This licence server has no certificate to give.", 503)
        if method != "POST":
            return self.not_found()
        if path == "activate":
            return self.refused("The licence server refuses to activate " + str(body.get("packageId") or "this pack")
                                + ": no purchase with this order code.")
        if path == "deactivate":
            return self.refused("The licence server refuses: no purchase of "
                                + str(body.get("packageId") or "this pack") + " holds a seat for this computer.")
        if path == "status":
            # The answer LicenseCheck reads as "the store does not know this purchase".
            return self.send(404, {"ok": False, "reason": "unknown",
                                   "message": "No purchase with this licence id."})
        if path == "publisher/packs":
            return self.refused("The licence server refuses to register packs: no publisher account.")
        return self.not_found()

    # ----- store -----

    def store(self, method, path, body):
        if path == ACTIVATE and method == "POST":
            return self.unpaid("No purchase of " + str(body.get("packageId") or "this pack") + " for this account.")
        if path == "/data/manifest.json" and method == "GET":
            return self.send(200, {"packs": []})
        if path == "/data/status" and method == "GET":
            return self.send(200, data_status(datetime.now(timezone.utc).date()))
        if path == "/data/file" and method == "GET":
            return self.unpaid("No purchase covers this download.")
        if path == "/data/unlock" and method == "POST":
            return self.unpaid("No purchase covers " + str(body.get("cycle") or "this cycle") + ".")
        if path == "/data/parent/child/status" and method == "POST":
            return self.send(200, {"active": False, "reason": "unpaid",
                                   "message": "No data subscription for this account."})
        if path.startswith("/data/parent/") and method == "POST":
            return self.unpaid("No data subscription for this account.")
        if path == "/studio/status" and method == "POST":
            return self.send(200, {"active": False, "reason": "unpaid",
                                   "message": "No Studio plan for this sign-in."})
        if path.startswith("/studio/") and method == "POST":
            return self.unpaid("No Studio plan for this account.")
        if path == "/setup/submit" and method == "POST":
            return self.unpaid("Sending setups needs a purchase of the instrument.")
        if path.startswith("/setup/") and method == "GET":
            return self.unpaid("Setups are for buyers of the instrument.")
        return self.not_found()

    def handle_any(self, method):
        path = urlsplit(self.path).path
        body = read_json(self) if method == "POST" else {}
        if path.startswith(LICENSE):
            self.license_server(method, path[len(LICENSE):], body)
        else:
            self.store(method, path, body)

    def do_GET(self):
        self.handle_any("GET")

    def do_POST(self):
        self.handle_any("POST")

    def log_message(self, fmt, *args):
        sys.stderr.write("store stand-in: " + (fmt % args) + "\n")


def main():
    ap = argparse.ArgumentParser(description="Stand-in store and licence server: refuses, answers unpaid.")
    ap.add_argument("--port", type=int, default=8398)
    ap.add_argument("--host", default="127.0.0.1")
    args = ap.parse_args()
    server = ThreadingHTTPServer((args.host, args.port), Store)
    sys.stderr.write(f"store stand-in on http://{args.host}:{server.server_address[1]}/\n")
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
