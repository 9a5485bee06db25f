#!/usr/bin/env python3
"""Stand-in for the Mercado Pago Point API (NOT the real service): the calls Mp.cs makes.
GET /terminals/v1/list, GET /point/integration-api/devices?terminal_id=, POST /v1/orders,
GET /v1/orders/<id>, DELETE /v1/orders/<id>. One Point terminal (id from --terminal); an order sent
to it is 'at the terminal' (status at_terminal) until the next status read, when the card is taken
and the order is processed (payments[0].status_detail=accredited). Any Bearer token is accepted.
Usage: server.py [--port 18081] [--terminal STANDIN__POINT1]"""
import argparse, json, time, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, default=18081)
ap.add_argument("--terminal", default="STANDIN__POINT1")
A = ap.parse_args()
ORDERS = {}
IDEM = {}


class H(BaseHTTPRequestHandler):
    def send(self, code, obj):
        b = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(b)))
        self.end_headers()
        self.wfile.write(b)

    def authed(self):
        if self.headers.get("Authorization", "").startswith("Bearer ") and len(self.headers["Authorization"]) > 7:
            return True
        self.send(401, {"message": "invalid access token", "error": "unauthorized", "status": 401})
        return False

    def do_GET(self):
        if not self.authed(): return
        u = urlparse(self.path)
        if u.path == "/terminals/v1/list":
            return self.send(200, {"data": {"terminals": [{"id": A.terminal, "pos_id": 1, "store_id": "1", "external_pos_id": "POS1", "operating_mode": "PDV"}]},
                                   "paging": {"total": 1, "offset": 0, "limit": 50}})
        if u.path == "/point/integration-api/devices":
            tid = parse_qs(u.query).get("terminal_id", [""])[0]
            devs = [{"id": A.terminal, "pos_id": 1, "store_id": "1", "external_pos_id": "POS1", "operating_mode": "PDV"}] if tid == A.terminal else []
            return self.send(200, {"devices": devs, "paging": {"total": len(devs), "offset": 0, "limit": 50}})
        if u.path.startswith("/v1/orders/"):
            o = ORDERS.get(u.path[len("/v1/orders/"):])
            if not o: return self.send(404, {"message": "order not found", "errors": [{"code": "not_found", "details": ["order not found"]}]})
            if o["status"] == "at_terminal":  # the customer taps the card
                o["status"] = "processed"; o["status_detail"] = "accredited"
                for p in o["transactions"]["payments"]:
                    p.update(status="processed", status_detail="accredited", id="PAY" + uuid.uuid4().hex[:10].upper())
            return self.send(200, o)
        self.send(404, {"message": "not found"})

    def do_POST(self):
        if not self.authed(): return
        n = int(self.headers.get("Content-Length") or 0)
        try: req = json.loads(self.rfile.read(n) or b"{}")
        except ValueError: return self.send(400, {"message": "invalid json", "errors": [{"code": "bad_request", "details": ["body is not json"]}]})
        if self.path != "/v1/orders": return self.send(404, {"message": "not found"})
        idem = self.headers.get("X-Idempotency-Key", "")
        if idem and idem in IDEM: return self.send(201, ORDERS[IDEM[idem]])
        tid = ((req.get("config") or {}).get("point") or {}).get("terminal_id", "")
        pays = (req.get("transactions") or {}).get("payments") or []
        if tid != A.terminal:
            return self.send(400, {"message": "terminal not found", "errors": [{"code": "invalid_terminal", "details": ["terminal_id " + tid + " is not linked"]}]})
        try: amt = [float(p["amount"]) for p in pays]
        except (KeyError, ValueError, TypeError): amt = []
        if not amt or min(amt) <= 0:
            return self.send(400, {"message": "invalid amount", "errors": [{"code": "invalid_amount", "details": ["transactions.payments.amount"]}]})
        oid = "ORD" + uuid.uuid4().hex[:20].upper()
        ORDERS[oid] = {"id": oid, "type": "point", "external_reference": req.get("external_reference", ""), "status": "at_terminal",
                       "created_date": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime()), "total_amount": "%.2f" % sum(amt),
                       "config": req.get("config"), "transactions": {"payments": [{"amount": "%.2f" % a, "status": "at_terminal"} for a in amt]}}
        if idem: IDEM[idem] = oid
        self.send(201, ORDERS[oid])

    def do_DELETE(self):
        if not self.authed(): return
        o = ORDERS.get(self.path[len("/v1/orders/"):]) if self.path.startswith("/v1/orders/") else None
        if not o: return self.send(404, {"message": "order not found"})
        if o["status"] != "at_terminal": return self.send(409, {"message": "order already " + o["status"], "errors": [{"code": "cannot_cancel", "details": [o["status"]]}]})
        o["status"] = "canceled"; o["status_detail"] = "canceled"
        for p in o["transactions"]["payments"]: p.update(status="canceled", status_detail="canceled")
        self.send(200, o)

    def log_message(self, fmt, *a):
        print("%s %s" % (self.command, self.path), flush=True)


ThreadingHTTPServer(("127.0.0.1", A.port), H).serve_forever()
