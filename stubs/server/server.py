#!/usr/bin/env python3
"""Stand-in for the two servers VelriTia talks to, for test runs on machines that lack them.

* Key mode: the company's Vizyon site (its address comes from the profile key). Plain HTTP on
  127.0.0.1:PORT; routes as BireyselImzaApi calls them (verify-key, queue, PDF, upload, notice,
  failure report, card serial, logout).
* Detay mode: the individual signing portal https://signing-portal.example (BireyselImzaApi.DetayBase),
  HTTPS with the certificate setup-detay.sh makes (login, one-report queue, PDF, upload, notice,
  status/error/retry URLs, card serial).

State lives in memory and is read at start from the data file: the company API key, users and
reports. Tokens are issued at login; signed PDFs are written to the store folder; a report leaves
the queue when its notice comes after its upload. Python 3 standard library only.

    python3 server.py --data data.json --port 8765 --store /tmp/signed \
        [--detay-port 443 --cert certs/signing-portal.example.crt --key certs/signing-portal.example.key]
"""
import argparse
import base64
import json
import os
import re
import secrets
import signal
import ssl
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

DETAY_HOST = "signing-portal.example"
WAITING, SIGNED, FAILED = 0, 1, 3
STATE_NAMES = {WAITING: "waiting", SIGNED: "signed", FAILED: "failed"}
MAX_BODY = 50 * 1024 * 1024


class Failure(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


class State:
    """Users, reports and tokens, guarded by one lock."""

    def __init__(self, data_path, store_dir):
        with open(data_path, encoding="utf-8") as f:
            data = json.load(f)
        base = os.path.dirname(os.path.abspath(data_path))
        self.lock = threading.Lock()
        self.company_key = data["company_api_key"]
        self.users = {int(u["id"]): dict(u, id=int(u["id"]), e_imza_serino=u.get("e_imza_serino"))
                      for u in data["users"]}
        self.reports = []
        for r in data["reports"]:
            with open(os.path.join(base, r["pdf"]), "rb") as f:
                pdf = f.read()
            if not pdf.startswith(b"%PDF-"):
                raise SystemExit("not a PDF: " + r["pdf"])
            if int(r["user_id"]) not in self.users or r.get("mode", "key") not in ("key", "detay"):
                raise SystemExit("report %s: unknown user or mode" % r["id"])
            self.reports.append(dict(r, mode=r.get("mode", "key"), user_id=int(r["user_id"]),
                                     state=int(r.get("imza_record_status", WAITING)),
                                     pdf_bytes=pdf, uploaded=False, error_code=None))
        self.tokens = {}  # token -> (mode, user id)
        self.store_dir = store_dir
        os.makedirs(store_dir, exist_ok=True)

    def issue(self, mode, user_id):
        token = secrets.token_hex(32)
        with self.lock:
            self.tokens[token] = (mode, user_id)
        return token

    def user_of(self, mode, token):
        with self.lock:
            entry = self.tokens.get(token)
        if not token or entry is None or entry[0] != mode:
            raise Failure(401, "token missing, unknown or ended")
        return self.users[entry[1]]

    def end(self, token):
        with self.lock:
            self.tokens.pop(token, None)

    def find(self, mode, user_id, **match):
        """The user's report of this mode matching every given field; other users' reports are never found."""
        for r in self.reports:
            if r["mode"] == mode and r["user_id"] == user_id and all(r[k] == v for k, v in match.items()):
                return r
        raise Failure(404, "no such report for this user")

    def save_signed(self, report, pdf):
        path = os.path.join(self.store_dir, "%d-%d.pdf" % (report["form_id"], report["type"]))
        with open(path + ".part", "wb") as f:
            f.write(pdf)
        os.replace(path + ".part", path)
        with self.lock:
            report["uploaded"] = True
        return path

    def notice(self, report):
        with self.lock:
            if report["state"] != SIGNED:
                if not report["uploaded"]:
                    raise Failure(409, "no signed PDF uploaded for this report yet")
                report["state"] = SIGNED

    def set_state(self, report, state, code=None):
        with self.lock:
            report["state"], report["uploaded"], report["error_code"] = state, False, code


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # answers 100-continue, which .NET sends before POST bodies
    server_version = "VizyonStandIn/1.0"
    timeout = 60
    mode = None    # "key" or "detay"
    state = None   # State
    routes = ()    # (method, path regex, handler function)

    # ---- plumbing ----
    def do_GET(self):
        self.dispatch("GET")

    def do_POST(self):
        self.dispatch("POST")

    def dispatch(self, method):
        url = urlsplit(self.path)
        self.query = {k: v[-1] for k, v in parse_qs(url.query).items()}
        try:
            self.body = self.read_body()
            for route_method, pattern, fn in self.routes:
                match = re.fullmatch(pattern, url.path)
                if match and route_method == method:
                    return fn(self, *match.groups())
            raise Failure(404, "no such route")
        except Failure as f:
            self.send_json(f.status, {"ok" if self.mode == "detay" else "success": False, "message": str(f)})
        except Exception as e:  # a bug in the stand-in: say so, keep serving
            self.log_message("error: %r", e)
            self.send_json(500, {"ok" if self.mode == "detay" else "success": False, "message": "stand-in error"})

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return data
                data += self.rfile.read(size)
                self.rfile.readline()
                if len(data) > MAX_BODY:
                    raise Failure(413, "body too large")
        length = int(self.headers.get("Content-Length") or 0)
        if length > MAX_BODY:
            self.close_connection = True
            raise Failure(413, "body too large")
        return self.rfile.read(length) if length else b""

    def send_bytes(self, status, content_type, data):
        self.log_request(status, len(data))
        self.send_response_only(status)
        self.send_header("Server", self.version_string())
        self.send_header("Date", self.date_time_string())
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        if self.close_connection:
            self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def send_json(self, status, obj):
        self.send_bytes(status, "application/json", json.dumps(obj, ensure_ascii=False).encode("utf-8"))

    def send_pdf(self, report):
        self.send_bytes(200, "application/pdf", report["pdf_bytes"])

    def json_body(self):
        try:
            value = json.loads(self.body.decode("utf-8") or "{}")
        except ValueError:
            raise Failure(400, "body is not JSON")
        if not isinstance(value, dict):
            raise Failure(400, "body is not a JSON object")
        return value

    def form(self):
        """multipart/form-data → ({field: text}, {file field: bytes})."""
        ctype = self.headers.get("Content-Type", "")
        m = re.search(r'boundary="?([^";]+)"?', ctype)
        if not ctype.lower().startswith("multipart/form-data") or not m:
            raise Failure(400, "multipart/form-data expected")
        fields, files = {}, {}
        chunks = (b"\r\n" + self.body).split(b"\r\n--" + m.group(1).encode("latin-1"))
        for chunk in chunks[1:]:
            if chunk.startswith(b"--"):
                break
            head, sep, content = chunk.partition(b"\r\n\r\n")
            if not sep:
                raise Failure(400, "malformed multipart part")
            disposition = re.search(rb"(?im)^content-disposition:(.*)$", head)
            name = disposition and re.search(rb'(?:^|;)\s*name="?([^";\r]*)"?', disposition.group(1))
            if not name:
                continue
            key = name.group(1).decode("utf-8", "replace")
            if re.search(rb"(?:^|;)\s*filename\*?=", disposition.group(1)):
                files[key] = content
            else:
                fields[key] = content.decode("utf-8", "replace")
        return fields, files

    def bearer_user(self):
        auth = self.headers.get("Authorization", "")
        token = auth[7:].strip() if auth[:7].lower() == "bearer " else ""
        return self.state.user_of(self.mode, token), token

    def key_user(self):
        """Key mode: every route but verify-key needs the company key and a live token."""
        if not secrets.compare_digest(self.headers.get("X-Api-Key", "").encode(), self.state.company_key.encode()):
            raise Failure(401, "company API key missing or wrong")
        return self.bearer_user()

    def mode_user(self):
        """Routes both modes share: key mode also needs the company key."""
        return (self.key_user() if self.mode == "key" else self.bearer_user())[0]

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %-5s %s\n" % (time.strftime("%H:%M:%S"), self.mode, fmt % args))

    # ---- shared by both modes ----
    def upload(self):
        user = self.mode_user()
        fields, files = self.form()
        try:
            form_id = int(fields.get("form_id") or fields.get("pdf_id"))
            type_ = int(fields["type"])
        except (KeyError, TypeError, ValueError):
            raise Failure(400, "form_id (or pdf_id) and type are required")
        pdf = files.get("signed_pdf")
        if pdf is None:
            raise Failure(400, "file signed_pdf is required")
        if not pdf.startswith(b"%PDF-"):
            raise Failure(422, "signed_pdf is not a PDF")
        report = self.state.find(self.mode, user["id"], form_id=form_id, type=type_)
        path = self.state.save_signed(report, pdf)
        self.log_message("saved %s (%d bytes)", path, len(pdf))
        if self.mode == "key":
            self.send_json(200, {"success": True, "message": "saved"})
        else:
            self.send_json(200, {"ok": True, "completed": False})

    def signed_notice(self, form_id, type_):
        user = self.mode_user()
        report = self.state.find(self.mode, user["id"], form_id=int(form_id), type=int(type_))
        self.state.notice(report)
        if self.mode == "key":
            self.send_json(200, {"success": True})
        else:
            self.send_json(200, "1")

    def card_serial(self):
        user = self.mode_user()
        serino = str(self.json_body().get("serino") or "").strip()
        if not serino:
            raise Failure(422, "serino is required")
        with self.state.lock:
            user["e_imza_serino"] = serino
        self.send_json(200, {"success": True} if self.mode == "key" else {"ok": True})

    # ---- key mode ----
    def verify_key(self):
        sent = self.headers.get("X-Api-Key")
        if sent is not None and not secrets.compare_digest(sent.encode(), self.state.company_key.encode()):
            raise Failure(401, "company API key wrong")
        body = self.json_body()
        try:
            user = self.state.users[int(body.get("user_id"))]
        except (KeyError, TypeError, ValueError):
            raise Failure(401, "profile key not accepted")
        if not secrets.compare_digest(str(body.get("desktop_api_key") or "").encode(), user["profile_key"].encode()):
            raise Failure(401, "profile key not accepted")
        token = self.state.issue("key", user["id"])
        self.send_json(200, {"success": True, "token": token, "company_api_key": self.state.company_key,
                             "user": {"id": user["id"], "full_name": user["name"], "email": user["email"],
                                      "tc": user["tc"], "e_imza_serino": user["e_imza_serino"]}})

    def verify_test(self):
        self.key_user()
        self.send_json(200, {"success": True})

    def key_queue(self):
        user, _ = self.key_user()
        if "user_id" in self.query and self.query["user_id"] != str(user["id"]):
            raise Failure(403, "user_id is not the token's user")
        try:
            wanted = int(self.query.get("imza_record_status", WAITING))
        except ValueError:
            raise Failure(400, "imza_record_status must be a number")
        with self.state.lock:
            items = [{"id": r["id"], "user_id": r["user_id"], "form_id": r["form_id"], "type": r["type"],
                      "rapor_adi": r["rapor_adi"], "proje_adi": r["proje_adi"], "firma_unvan": r["firma_unvan"],
                      "rapor_code": r["rapor_code"], "imza_record_status": r["state"],
                      "path": "/files/%d.pdf" % r["id"]}
                     for r in self.state.reports
                     if r["mode"] == "key" and r["user_id"] == user["id"] and r["state"] == wanted]
        self.send_json(200, items)

    def key_pdf(self, report_id):
        user, _ = self.key_user()
        self.send_pdf(self.state.find("key", user["id"], id=int(report_id)))

    def key_failure(self, form_id, code):
        user, _ = self.key_user()
        found = [r for r in self.state.reports
                 if r["mode"] == "key" and r["user_id"] == user["id"] and r["form_id"] == int(form_id)]
        if not found:
            raise Failure(404, "no such report for this user")
        for r in found:
            self.state.set_state(r, FAILED, code)
        self.send_json(200, {"success": True})

    def key_logout(self):
        _, token = self.key_user()
        self.state.end(token)
        self.send_json(200, {"success": True})

    # ---- Detay mode ----
    def detay_login(self):
        body = self.json_body()
        email = str(body.get("email") or "").strip().lower()
        password = str(body.get("password") or "")
        user = next((u for u in self.state.users.values() if u["email"].lower() == email), None)
        if user is None or not secrets.compare_digest(password.encode(), user["password"].encode()):
            raise Failure(401, "e-mail or password wrong")
        token = self.state.issue("detay", user["id"])
        self.send_json(200, {"ok": True, "token": token, "user": {"id": user["id"], "name": user["name"]}})

    def detay_queue(self):
        user, _ = self.bearer_user()
        with self.state.lock:
            waiting = sorted((r for r in self.state.reports if r["mode"] == "detay"
                              and r["user_id"] == user["id"] and r["state"] == WAITING), key=lambda r: r["id"])
        if not waiting:
            return self.send_json(200, 0)
        r, base = waiting[0], self.server.public_base
        url = "%s/api/bireysel-imza/reports/%d/" % (base, r["id"])
        self.send_json(200, {"id": r["id"], "form_id": r["form_id"], "type": r["type"], "user_id": r["user_id"],
                             "rapor_adi": r["rapor_adi"], "proje_adi": r["proje_adi"],
                             "firma_unvan": r["firma_unvan"], "rapor_code": r["rapor_code"],
                             "download_url": url + "pdf", "status_url": url + "status",
                             "error_url": url + "error", "error_method": "POST",
                             "retry_url": url + "retry", "retry_method": "POST"})

    def detay_report(self, report_id):
        user, _ = self.bearer_user()
        return self.state.find("detay", user["id"], id=int(report_id))

    def detay_pdf(self, report_id):
        self.send_pdf(self.detay_report(report_id))

    def detay_status(self, report_id):
        r = self.detay_report(report_id)
        self.send_json(200, {"ok": True, "status": STATE_NAMES.get(r["state"], str(r["state"])),
                             "imza_record_status": r["state"], "form_id": r["form_id"], "type": r["type"],
                             "uploaded": r["uploaded"]})

    def detay_error(self, report_id):
        code = str(self.json_body().get("code") or "") or None
        self.state.set_state(self.detay_report(report_id), FAILED, code)
        self.send_json(200, {"ok": True})

    def detay_retry(self, report_id):
        self.state.set_state(self.detay_report(report_id), WAITING)
        self.send_json(200, {"ok": True})


class KeyHandler(Handler):
    mode = "key"
    routes = (
        ("POST", r"/api/vizyon/verify-key", Handler.verify_key),
        ("GET", r"/bireysel-verify-test", Handler.verify_test),
        ("GET", r"/api/imzalanacak-veriler", Handler.key_queue),
        ("GET", r"/files/(\d+)\.pdf", Handler.key_pdf),
        ("POST", r"/api/imzali-pdf-yukle", Handler.upload),
        ("POST", r"/api/imzalandi/(\d+)/(\d+)", Handler.signed_notice),
        ("GET", r"/imza-hatasi/(\d+)/([^/]+)", Handler.key_failure),
        ("POST", r"/api/imza_check2", Handler.card_serial),
        ("POST", r"/bireysel-logout-test", Handler.key_logout),
    )


class DetayHandler(Handler):
    mode = "detay"
    routes = (
        ("POST", r"/api/bireysel-imza/login", Handler.detay_login),
        ("GET", r"/api/imzalanacak-veriler", Handler.detay_queue),
        ("GET", r"/api/bireysel-imza/reports/(\d+)/pdf", Handler.detay_pdf),
        ("GET", r"/api/bireysel-imza/reports/(\d+)/status", Handler.detay_status),
        ("POST", r"/api/bireysel-imza/reports/(\d+)/error", Handler.detay_error),
        ("POST", r"/api/bireysel-imza/reports/(\d+)/retry", Handler.detay_retry),
        ("POST", r"/api/imzali-pdf-yukle", Handler.upload),
        ("POST", r"/api/imzalandi/(\d+)/(\d+)", Handler.signed_notice),
        ("POST", r"/api/imza_check2", Handler.card_serial),
    )

    def handle(self):
        # The TLS handshake runs here, in the connection's own thread, not in the accept loop.
        try:
            if isinstance(self.connection, ssl.SSLSocket):
                self.connection.do_handshake()
        except (ssl.SSLError, OSError) as e:
            self.log_message("TLS handshake failed: %s", e)
            return
        super().handle()


def profile_key(site, user):
    plain = json.dumps({"site_url": site, "api_key": user["profile_key"], "user_id": user["id"],
                        "full_name": user["name"], "email": user["email"]}, ensure_ascii=False, separators=(",", ":"))
    # URL-safe base64 without padding: the program undoes both, and '+' or '=' would not survive its URL decoding.
    return plain, base64.urlsafe_b64encode(plain.encode("utf-8")).decode("ascii").rstrip("=")


def main():
    p = argparse.ArgumentParser(description="Stand-in for the Vizyon site (key mode) and the Detay portal.")
    p.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json"))
    p.add_argument("--port", type=int, default=8765, help="key mode HTTP port on 127.0.0.1")
    p.add_argument("--store", default="/tmp/velritia-signed", help="folder for the signed PDFs")
    p.add_argument("--detay-port", type=int, default=443, help="Detay HTTPS port (needs --cert and --key)")
    p.add_argument("--cert", help="certificate for signing-portal.example (setup-detay.sh makes it)")
    p.add_argument("--key", help="its private key")
    p.add_argument("--detay-http", type=int, help="serve the Detay routes as plain HTTP on this port instead, "
                   "for tests that hand the program a handler forwarding the portal's requests here")
    args = p.parse_args()

    state = State(args.data, args.store)
    Handler.state = state
    servers = []
    key_server = ThreadingHTTPServer(("127.0.0.1", args.port), KeyHandler)
    servers.append(key_server)
    site = "http://127.0.0.1:%d" % key_server.server_address[1]
    print("Key mode (Vizyon site): %s   company API key: %s" % (site, state.company_key))
    for user in state.users.values():
        plain, encoded = profile_key(site, user)
        print("  profile key for user %d (%s):\n    %s\n    %s" % (user["id"], user["name"], plain, encoded))

    if args.detay_http is not None:
        detay_server = ThreadingHTTPServer(("127.0.0.1", args.detay_http), DetayHandler)
        detay_server.public_base = "https://%s" % DETAY_HOST
        servers.append(detay_server)
        print("Detay mode (signing portal, plain HTTP): 127.0.0.1:%d" % detay_server.server_address[1])
    elif args.cert or args.key:
        if not (args.cert and args.key):
            p.error("--cert and --key go together")
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(args.cert, args.key)
        detay_server = ThreadingHTTPServer(("127.0.0.1", args.detay_port), DetayHandler)
        detay_server.socket = context.wrap_socket(detay_server.socket, server_side=True,
                                                  do_handshake_on_connect=False)
        port = detay_server.server_address[1]
        detay_server.public_base = "https://%s%s" % (DETAY_HOST, "" if port == 443 else ":%d" % port)
        servers.append(detay_server)
        print("Detay mode (signing portal): %s" % detay_server.public_base)
        for user in state.users.values():
            print("  e-mail %s  password %s  (user %d)" % (user["email"], user["password"], user["id"]))
    else:
        print("Detay mode off (give --cert and --key to serve https://%s)" % DETAY_HOST)
    print("Signed PDFs go to %s. Ctrl-C stops." % os.path.abspath(args.store), flush=True)

    for server in servers:
        threading.Thread(target=server.serve_forever, daemon=True).start()

    def stop(*_):
        raise KeyboardInterrupt
    signal.signal(signal.SIGTERM, stop)
    try:
        threading.Event().wait()
    except KeyboardInterrupt:
        pass
    for server in servers:
        server.shutdown()
        server.server_close()
    print("stopped", file=sys.stderr)


if __name__ == "__main__":
    main()
