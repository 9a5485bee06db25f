#!/usr/bin/env python3
# Stand-in for the head office's JD order server (筋斗云订单), not the real thing.
# Serves only the two calls jd_import.cs makes:
#   GET /api/jd/order?no=N&key=K  -> the order read from DIR/orders/N.json, as JSON with ok:true
#        (amount = price*qty and total = sum of amounts when the file leaves them out);
#        {ok:false, err:"key"|"no"|"notfound"} for a wrong key, a malformed number, a missing order.
#   GET /api/jd/photo?id=I        -> the bytes of DIR/photos/I.jpg (or .png), 404 when missing.
# Order file: {"merch":..,"buyer":..,"created":..,"items":[{"code","barcode","cn","es","price","qty",
#              "cost","retail","mayor","found","img"}]}; "img" is the photo id.
import argparse, json, os, re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, default=18088)
ap.add_argument("--dir", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "data"))
ap.add_argument("--key", default="jd-local-key")
A = ap.parse_args()


class H(BaseHTTPRequestHandler):
    def send(self, code, body, ctype="application/json; charset=utf-8"):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def reply(self, obj):
        self.send(200, json.dumps(obj, ensure_ascii=False).encode("utf-8"))

    def do_GET(self):
        u = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(u.query).items()}
        if u.path == "/api/jd/order":
            if q.get("key", "") != A.key:
                return self.reply({"ok": False, "err": "key"})
            no = q.get("no", "").strip()
            if not re.fullmatch(r"[A-Za-z0-9_-]{1,40}", no):
                return self.reply({"ok": False, "err": "no"})
            f = os.path.join(A.dir, "orders", no + ".json")
            if not os.path.isfile(f):
                return self.reply({"ok": False, "err": "notfound"})
            with open(f, encoding="utf-8") as fh:
                o = json.load(fh)
            for it in o.get("items", []):
                it.setdefault("amount", round(float(it.get("price", 0)) * float(it.get("qty", 0)), 2))
            o.setdefault("total", round(sum(float(it["amount"]) for it in o.get("items", [])), 2))
            o["ok"] = True
            return self.reply(o)
        if u.path == "/api/jd/photo":
            pid = q.get("id", "")
            if re.fullmatch(r"\d{1,12}", pid):
                for ext, ct in ((".jpg", "image/jpeg"), (".png", "image/png")):
                    f = os.path.join(A.dir, "photos", pid + ext)
                    if os.path.isfile(f):
                        with open(f, "rb") as fh:
                            return self.send(200, fh.read(), ct)
            return self.send(404, b"not found", "text/plain")
        self.send(200 if u.path == "/" else 404, b"jd stand-in", "text/plain")


ThreadingHTTPServer(("127.0.0.1", A.port), H).serve_forever()
