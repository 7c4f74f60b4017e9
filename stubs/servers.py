#!/usr/bin/env python3
"""Stand-ins for the servers ESPAService talks to, all on 127.0.0.1 (see README):
- config server and report target: HTTP on 8081, GET /config and GET /report, Basic auth;
- APNs (api.push.apple.com), FCM (fcm.googleapis.com) and its OAuth token endpoint
  (oauth2.googleapis.com): HTTPS on 443 with the local CA's certificate, told apart by Host;
- a raw printer on 9100 that keeps each job as a PDF file.
Each request is recorded as a JSON line in STATE/records/<name>.jsonl (STATE: $ESPA_STATE or
/tmp/espa). Users, passwords, bearer and device tokens come from data/stand-ins.json."""
import base64, itertools, json, os, secrets, socket, ssl, subprocess, sys, tempfile, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qsl

HERE = os.path.dirname(os.path.abspath(__file__))
STATE = os.environ.get("ESPA_STATE", "/tmp/espa")
DATA = json.load(open(os.path.join(HERE, "data", "stand-ins.json")))
LOCK = threading.Lock()
ACCESS_TOKENS = set()
COUNTER = itertools.count(1)


def record(name, entry):
    os.makedirs(os.path.join(STATE, "records"), exist_ok=True)
    with LOCK, open(os.path.join(STATE, "records", name + ".jsonl"), "a") as f:
        f.write(json.dumps(entry) + "\n")


def b64url(text):
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


def service_account():
    with open(os.path.join(STATE, "service-account.json")) as f:
        return json.load(f)


def verify_jwt(assertion):
    """Checks the RS256 signature of the grant with the service account's public key."""
    head, body, sig = assertion.split(".")
    with tempfile.NamedTemporaryFile() as s:
        s.write(b64url(sig))
        s.flush()
        ok = subprocess.run(["openssl", "dgst", "-sha256", "-verify",
                             os.path.join(STATE, "service-account.pub"), "-signature", s.name],
                            input=(head + "." + body).encode(), capture_output=True).returncode == 0
    return json.loads(b64url(body)) if ok else None


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def reply(self, code, body, ctype="application/json", headers=()):
        data = body if isinstance(body, bytes) else body.encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    def basic_ok(self):
        expected = "Basic " + base64.b64encode((DATA["user"] + ":" + DATA["password"]).encode()).decode()
        return self.headers.get("Authorization") == expected

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path not in ("/config", "/report"):
            return self.reply(404, "{}")
        ok = self.basic_ok()
        if url.path == "/config":
            record("config", {"auth": ok, "ServiceVersion": self.headers.get("ServiceVersion")})
            if not ok:
                return self.reply(401, "unauthorized", "text/plain", [("WWW-Authenticate", 'Basic realm="bma"')])
            with open(os.path.join(HERE, "data", "config.json")) as f:
                config = json.load(f)
            with open(os.path.join(STATE, "service-account.json"), "rb") as f:
                config["FirebaseInfo"]["Config"] = base64.b64encode(f.read()).decode()
            return self.reply(200, json.dumps(config))
        if not ok:
            record("report-refused", {"query": url.query})
            return self.reply(401, "unauthorized", "text/plain", [("WWW-Authenticate", 'Basic realm="bma"')])
        record("report", dict(parse_qsl(url.query)))
        self.reply(200, "ok", "text/plain")

    def do_POST(self):
        host = (self.headers.get("Host") or "").split(":")[0]
        body = self.body()
        if host == "api.push.apple.com":
            return self.apns(body)
        if host == "oauth2.googleapis.com":
            return self.oauth(body)
        if host == "fcm.googleapis.com":
            return self.fcm(body)
        self.reply(404, "{}")

    def apns(self, body):
        auth = self.headers.get("authorization") or ""
        device = self.path.rsplit("/", 1)[-1]
        if not self.path.startswith("/3/device/"):
            code, answer = 404, {"reason": "BadPath"}
        elif not auth.lower().startswith("bearer ") or auth[7:] not in DATA["apnsBearers"]:
            code, answer = 403, {"reason": "InvalidProviderToken"}
        elif device not in DATA["apnsDevices"]:
            code, answer = 400, {"reason": "BadDeviceToken"}
        else:
            code, answer = 200, None
        record("apns", {"path": self.path, "status": code, "headers": dict(self.headers.items()),
                        "body": json.loads(body or b"null")})
        self.reply(code, json.dumps(answer) if answer else b"", headers=[("apns-id", secrets.token_hex(8))])

    def oauth(self, body):
        form = dict(parse_qsl(body.decode()))
        account = service_account()
        claims = None
        if form.get("grant_type") == "urn:ietf:params:oauth:grant-type:jwt-bearer":
            claims = verify_jwt(form.get("assertion", ""))
        if not claims or claims.get("iss") != account["client_email"] or claims.get("aud") != account["token_uri"]:
            record("oauth", {"granted": False})
            return self.reply(400, json.dumps({"error": "invalid_grant"}))
        token = "ya29.stand-in-" + secrets.token_hex(12)
        ACCESS_TOKENS.add(token)
        record("oauth", {"granted": True, "scope": claims.get("scope")})
        self.reply(200, json.dumps({"access_token": token, "expires_in": 3600, "token_type": "Bearer"}))

    def fcm(self, body):
        auth = self.headers.get("Authorization") or ""
        project = service_account()["project_id"]
        message = json.loads(body or b"{}").get("message", {})
        if auth[7:] not in ACCESS_TOKENS:
            code, answer = 401, {"error": {"code": 401, "message": "Request had invalid authentication credentials.",
                                           "status": "UNAUTHENTICATED"}}
        elif self.path != "/v1/projects/%s/messages:send" % project:
            code, answer = 404, {"error": {"code": 404, "message": "Project not found.", "status": "NOT_FOUND"}}
        elif message.get("token") not in DATA["fcmDevices"]:
            code, answer = 404, {"error": {"code": 404, "message": "Requested entity was not found.",
                                           "status": "NOT_FOUND", "details": [
                                               {"@type": "type.googleapis.com/google.firebase.fcm.v1.FcmError",
                                                "errorCode": "UNREGISTERED"}]}}
        else:
            code, answer = 200, {"name": "projects/%s/messages/%d" % (project, next(COUNTER))}
        record("fcm", {"path": self.path, "status": code, "message": message})
        self.reply(code, json.dumps(answer))


def printer():
    os.makedirs(os.path.join(STATE, "printer"), exist_ok=True)
    server = socket.create_server(("127.0.0.1", 9100))
    while True:
        conn, _ = server.accept()
        with conn:
            data = b"".join(iter(lambda: conn.recv(65536), b""))
        name = next(n for n in (os.path.join(STATE, "printer", "job-%d.pdf" % i) for i in itertools.count(1))
                    if not os.path.exists(n))
        with open(name, "wb") as f:
            f.write(data)
        record("printer", {"file": name, "bytes": len(data)})


def main():
    http = ThreadingHTTPServer(("127.0.0.1", 8081), Handler)
    https = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(STATE, "ca", "server.crt"), os.path.join(STATE, "ca", "server.key"))
    https.socket = context.wrap_socket(https.socket, server_side=True)
    for target in (http.serve_forever, https.serve_forever, printer):
        threading.Thread(target=target, daemon=True).start()
    print("stand-in servers up", flush=True)
    threading.Event().wait()


if __name__ == "__main__":
    sys.exit(main())
