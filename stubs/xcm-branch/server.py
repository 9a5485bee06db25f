#!/usr/bin/env python3
# Stand-in for a branch store's web server (XcmApi / XcmPanelForm 分店数据), NOT the real one.
# It answers from its own tickets (CSV --tickets: id,fecha,formadepago,cantidad,total,operador):
#   GET  /xcm_api.asp?m=summary&key=K -> "todayN|todayAmt|yesterdayN|yesterdayAmt" (or "ERR ..." on a wrong key)
#   GET  /login.asp                   -> login page listing the operators as <option value=ID>Name</option>
#   POST /login.asp?ac=login          -> EmpleadoID + pass checked against --user; sets the session cookie
#   POST /ticket.asp?get=consulta     -> (logged-in session) one detail link per ticket of the posted fecha
# A missing tickets file is created with a few tickets of today and yesterday (the branch's own sales).
import argparse, csv, datetime, os, secrets, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, default=18085)
ap.add_argument("--key", default="YOUR_XCM_API_KEY")
ap.add_argument("--user", default="admin:1:1234", help="name:EmpleadoID:password")
ap.add_argument("--tickets", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "tickets.csv"))
A = ap.parse_args()
UNAME, UID, UPW = A.user.split(":", 2)
SESSIONS = set()

if not os.path.exists(A.tickets):
    t, y = datetime.date.today(), datetime.date.today() - datetime.timedelta(days=1)
    with open(A.tickets, "w", newline="") as f:
        w = csv.writer(f)
        for i, (d, fp, q, tot) in enumerate([(y, "Efectivo", 3, "120.50"), (y, "Tarjeta", 1, "80.00"),
                                             (t, "Efectivo", 2, "45.00"), (t, "Efectivo", 5, "310.25"), (t, "Tarjeta", 1, "99.90")], 1):
            w.writerow([i, d.isoformat(), fp, q, tot, UID])

def tickets(fecha):
    with open(A.tickets, newline="") as f:
        return [r for r in csv.reader(f) if len(r) >= 6 and r[1] == fecha]

def day(d):
    rows = tickets(d.isoformat())
    return len(rows), sum(float(r[4]) for r in rows)

class H(BaseHTTPRequestHandler):
    def reply(self, text, enc="utf-8", cookie=None):
        b = text.encode(enc)
        self.send_response(200); self.send_header("Content-Type", "text/html; charset=" + enc)
        if cookie: self.send_header("Set-Cookie", cookie)
        self.send_header("Content-Length", str(len(b))); self.end_headers(); self.wfile.write(b)
        print(time.strftime("%H:%M:%S"), self.command, self.path, "->", text[:80].replace("\n", " "), flush=True)

    def do_GET(self):
        u = urlparse(self.path); q = parse_qs(u.query)
        if u.path == "/xcm_api.asp":
            if q.get("key", [""])[0] != A.key: return self.reply("ERR key")
            if q.get("m", [""])[0] != "summary": return self.reply("ERR m")
            today = datetime.date.today()
            tn, ta = day(today); yn, ya = day(today - datetime.timedelta(days=1))
            return self.reply("%d|%.2f|%d|%.2f" % (tn, ta, yn, ya))
        if u.path == "/login.asp":
            return self.reply('<form method="post" action="login.asp?ac=login"><select name="EmpleadoID">'
                              '<option value="%s">%s</option></select><input name="pass" type="password"></form>' % (UID, UNAME), "gb2312")
        self.send_error(404)

    def do_POST(self):
        u = urlparse(self.path); q = parse_qs(u.query)
        n = int(self.headers.get("Content-Length") or 0)
        f = parse_qs(self.rfile.read(n).decode("utf-8", "replace"))
        if u.path == "/login.asp" and q.get("ac", [""])[0] == "login":
            if f.get("EmpleadoID", [""])[0] != UID or f.get("pass", [""])[0] != UPW:
                return self.reply("密码错误", "gb2312")
            sid = secrets.token_hex(8); SESSIONS.add(sid)
            return self.reply("<html>OK</html>", "gb2312", "ASPSESSIONID=" + sid + "; path=/")
        if u.path == "/ticket.asp" and q.get("get", [""])[0] == "consulta":
            ck = self.headers.get("Cookie") or ""
            if not any(("ASPSESSIONID=" + s) in ck for s in SESSIONS): return self.reply("<html>login.asp</html>", "gb2312")
            fecha = f.get("fecha", [""])[0]
            lines = ['<a href="ticket.asp?id=%s&FECHA=%s&FormaDePago=%s&CantidadTotal=%s&Total=%s&OperadorID=%s">%s</a><br>'
                     % tuple(r[:6] + [r[0]]) for r in tickets(fecha)]
            return self.reply("<html>" + "\n".join(lines) + "</html>", "gb2312")
        self.send_error(404)
    def log_message(self, *a): pass

ThreadingHTTPServer(("127.0.0.1", A.port), H).serve_forever()
