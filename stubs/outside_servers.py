#!/usr/bin/env python3
"""Stand-in for the outside servers that the QuaviRa launcher talks to and that this machine
cannot reach: the account server, Backblaze B2, the artifacts host and a WoU Box on the local
network.

It listens on 127.0.0.1 and is the launcher's HTTP and HTTPS proxy: run the launcher with
http_proxy and https_proxy pointing at it and SSL_CERT_FILE at its self-signed certificate
(stubs/with-outside-servers.sh does that). It takes absolute-URI requests for the http hosts and
CONNECT for the TLS hosts, and answers each request by its host. Any other host or path gets an
error at once.
"""
import argparse
import base64
import hashlib
import hmac
import json
import os
import secrets
import ssl
import subprocess
import tempfile
import threading
import time
import uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
ACCOUNT_HOSTS = {"wou-staging.example", "203.0.113.6", "203.0.113.161", "203.0.113.87"}
B2_API_HOST = "api.backblazeb2.com"
B2_DOWNLOAD_HOST = "f001.backblazeb2.com"
ARTIFACTS_HOST = "artifacts.example"
TLS_HOSTS = {B2_API_HOST, B2_DOWNLOAD_HOST, ARTIFACTS_HOST}
# The download credentials that the launcher sends to the WoU Box and the artifacts host.
DOWNLOAD_CREDENTIALS = ("DOWNLOAD_USER", "DOWNLOAD_PASSWORD")
OK, ERROR = 0, -1


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def b64url_decode(text):
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


class Accounts:
    """Users of stubs/users.json; tokens are HS256 JWTs signed with a key made at start, so only
    tokens that this run issued are accepted."""

    def __init__(self, path):
        with open(path, encoding="utf-8") as f:
            self.users = json.load(f)
        self.key = secrets.token_bytes(32)
        self.connected = set()
        self.lock = threading.Lock()

    def issue_token(self, user):
        header = b64url(json.dumps({"alg": "HS256", "typ": "JWT"}).encode())
        payload = b64url(json.dumps({"sub": user["username"], "email": user["email"], "iat": int(time.time())}).encode())
        signature = hmac.new(self.key, f"{header}.{payload}".encode(), hashlib.sha256).digest()
        return f"{header}.{payload}.{b64url(signature)}"

    def user_of_token(self, token):
        try:
            header, payload, signature = token.split(".")
            expected = hmac.new(self.key, f"{header}.{payload}".encode(), hashlib.sha256).digest()
            if not hmac.compare_digest(expected, b64url_decode(signature)):
                return None
            name = json.loads(b64url_decode(payload))["sub"]
        except (ValueError, KeyError, AttributeError):
            return None
        return next((u for u in self.users if u["username"] == name), None)

    def login(self, route, body):
        """Returns (user, refusal message)."""
        if route == "users/login":
            user = next((u for u in self.users if u["username"] == body.get("username")
                         and u["password"] == body.get("password")), None)
            return user, "Invalid username or password"
        if route == "users/loginwithtoken":
            return self.user_of_token(body.get("token") or ""), "Invalid token"
        room = str(body.get("RoomNumber") or "").strip().upper()
        is_admin = str(body.get("IsAdmin")).lower() == "true"
        members = [u for u in self.users if u["room"] and u["room"].upper() == room and u["isAdmin"] == is_admin]
        if not members:
            return None, "Unknown WoU code"
        with self.lock:
            user = next((u for u in members if u["username"] not in self.connected), None)
            if user:
                self.connected.add(user["username"])
        return user, "Every user of this WoU is connected already"

    def answer(self, user):
        return {"Status": OK, "Message": "", "Data": {
            "Token": self.issue_token(user),
            "UserId": str(uuid.uuid5(uuid.NAMESPACE_DNS, user["username"] + ".quavira.example")),
            "Username": user["username"],
            "IsAdmin": user["isAdmin"]}}


def manifest(build):
    """latest.json of the build folder, made when asked."""
    files, newest = [], 0.0
    for folder, _, names in sorted(os.walk(build)):
        for name in sorted(names):
            path = os.path.join(folder, name)
            stat = os.stat(path)
            digest = hashlib.md5()
            with open(path, "rb") as f:
                # Hashed as the launcher hashes its local files: a file over 1 MiB by its first and
                # last 512 KiB.
                if stat.st_size > 1024 * 1024:
                    digest.update(f.read(512 * 1024))
                    f.seek(-512 * 1024, os.SEEK_END)
                digest.update(f.read())
            newest = max(newest, stat.st_mtime)
            files.append({"FileName": os.path.relpath(path, build).replace(os.sep, "/"), "Hash": digest.hexdigest(),
                          "FileSize": stat.st_size, "LastModified": iso(stat.st_mtime)})
    return {"Files": files, "TotalSize": sum(f["FileSize"] for f in files), "BuildDate": iso(newest)}


def iso(timestamp):
    return datetime.fromtimestamp(timestamp, timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunnel_host = None

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        if host not in TLS_HOSTS or self.server.box_only:
            return self.answer(502, {"error": "no route to " + self.path})
        self.send_response(200, "Connection Established")
        self.end_headers()
        self.wfile.flush()
        self.connection = self.server.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.tunnel_host = host
        self.close_connection = False

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        if self.tunnel_host:
            host, target = self.tunnel_host, self.path
        elif self.path.startswith("http://"):
            parts = urlsplit(self.path)
            host, target = parts.netloc, parts.path + ("?" + parts.query if parts.query else "")
        else:
            host, target = self.headers.get("Host", ""), self.path
        path, _, query = target.partition("?")
        path = unquote(path).lstrip("/")
        name = host.rsplit(":", 1)[0]
        if not self.tunnel_host and (host if ":" in host else host + ":80") in self.server.boxes:
            return self.box(method, path)
        if self.server.box_only:
            return self.answer(502, {"error": "only the WoU Box answers"})
        if name in ACCOUNT_HOSTS and method == "POST":
            return self.account(path)
        if name == B2_API_HOST and path == "b2api/v2/b2_authorize_account":
            return self.b2_authorize()
        if name == B2_DOWNLOAD_HOST and path.startswith("file/"):
            parts = path.split("/", 4)
            if self.headers.get("Authorization") != self.server.b2_token:
                return self.answer(401, {"code": "unauthorized", "message": "missing or wrong authorization token"})
            if len(parts) == 5 and parts[2] == "production":
                return self.serve_build(parts[4])
        if name == ARTIFACTS_HOST and self.basic_auth_ok():
            page = {"quavira/changelog.php": "quavira"}.get(path)
            if path == "changelog.php" and query.startswith("gid="):
                page = "gid-" + query[4:]
            return self.serve_file(os.path.join(HERE, "changelog", f"{page}.html"), "text/html")
        if name == ARTIFACTS_HOST:
            return self.answer(401, {"error": "basic authentication required"})
        return self.answer(502, {"error": f"no route to {host}/{path}"})

    def account(self, path):
        route = path.lower()
        if route not in ("users/login", "users/loginwithtoken", "users/loginwithfirstnotconnecteduser"):
            return self.answer(404, {"error": "unknown path " + path})
        length = int(self.headers.get("Content-Length") or 0)
        body = json.loads(self.rfile.read(length) or b"{}")
        user, refusal = self.server.accounts.login(route, body)
        if user is None:
            return self.answer(200, {"Status": ERROR, "Message": refusal, "Data": None})
        return self.answer(200, self.server.accounts.answer(user))

    def b2_authorize(self):
        scheme, _, value = (self.headers.get("Authorization") or "").partition(" ")
        try:
            key_id, _, key = base64.b64decode(value).decode().partition(":")
        except ValueError:
            key_id = key = ""
        if scheme != "Basic" or not key_id or not key:
            return self.answer(401, {"code": "bad_auth_token", "message": "a Basic key id and key are needed"})
        self.answer(200, {"accountId": hashlib.sha1(key_id.encode()).hexdigest()[:12],
                          "authorizationToken": self.server.b2_token,
                          "apiUrl": "https://" + B2_API_HOST,
                          "downloadUrl": "https://" + B2_DOWNLOAD_HOST})

    def box(self, method, path):
        if method == "GET" and path == "monitor/discover":
            return self.answer(200, {"version": "1.0"})
        if method == "GET" and path.startswith("content/") and path.count("/") >= 2:
            if not self.basic_auth_ok():
                return self.answer(401, {"error": "basic authentication required"})
            return self.serve_build(path.split("/", 2)[2])
        return self.answer(404, {"error": "unknown path " + path})

    def basic_auth_ok(self):
        expected = "Basic " + base64.b64encode(":".join(DOWNLOAD_CREDENTIALS).encode()).decode()
        return self.headers.get("Authorization") == expected

    def serve_build(self, relative):
        build = self.server.build
        if relative == "latest.json":
            return self.answer(200, manifest(build))
        path = os.path.realpath(os.path.join(build, relative))
        if not path.startswith(os.path.realpath(build) + os.sep):
            return self.answer(404, {"error": "outside the build"})
        self.serve_file(path, "application/octet-stream")

    def serve_file(self, path, content_type):
        if not os.path.isfile(path):
            return self.answer(404, {"error": "not found"})
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(os.path.getsize(path)))
        self.end_headers()
        try:
            with open(path, "rb") as f:
                started = time.monotonic()
                sent = 0
                while chunk := f.read(1024 * 1024):
                    self.wfile.write(chunk)
                    sent += len(chunk)
                    # No faster than the link's rate, as over a real network.
                    time.sleep(max(0.0, sent / self.server.rate - (time.monotonic() - started)))
            self.wfile.flush()
        except (BrokenPipeError, ConnectionResetError, ssl.SSLError):
            self.close_connection = True

    def answer(self, status, data):
        body = json.dumps(data).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        try:
            self.wfile.write(body)
            self.wfile.flush()
        except (BrokenPipeError, ConnectionResetError):
            self.close_connection = True

    def log_message(self, format, *args):
        host = f"{self.tunnel_host} " if self.tunnel_host else ""
        print(f"{self.log_date_time_string()} {host}{format % args}", flush=True)


class Server(ThreadingHTTPServer):
    daemon_threads = True
    # Room for the WoU Box search's twenty requests at once.
    request_queue_size = 128


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--box", action="append", default=[],
                        help="HOST[:PORT] where the WoU Box answers (repeatable; default: this stand-in's own address)")
    parser.add_argument("--box-only", action="store_true", help="only the WoU Box answers, as on a network with only the box")
    parser.add_argument("--build", default=os.path.join(HERE, "build"), help="the build folder that is served")
    parser.add_argument("--rate", type=float, default=64, help="MB per second at most for a file's download")
    parser.add_argument("--cert-dir", default=os.path.join(tempfile.gettempdir(), "quavira-outside-servers"),
                        help="where the TLS certificate is made, or kept from an earlier start")
    args = parser.parse_args()

    os.makedirs(args.cert_dir, exist_ok=True)
    cert, key = os.path.join(args.cert_dir, "cert.pem"), os.path.join(args.cert_dir, "key.pem")
    if not os.path.exists(cert):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                        "-keyout", key, "-out", cert, "-subj", "/CN=QuaviRa outside-servers stand-in",
                        "-addext", "subjectAltName=" + ",".join("DNS:" + h for h in sorted(TLS_HOSTS))],
                       check=True, capture_output=True)

    server = Server(("127.0.0.1", args.port), Handler)
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(cert, key)
    own = f"127.0.0.1:{server.server_address[1]}"
    server.boxes = {b if ":" in b else b + ":80" for b in args.box} or {own}
    server.box_only = args.box_only
    server.build = os.path.abspath(args.build)
    server.rate = args.rate * 1024 * 1024
    server.accounts = Accounts(os.path.join(HERE, "users.json"))
    server.b2_token = "b2-" + secrets.token_hex(16)
    print(f"outside-servers stand-in on http://{own}/ (certificate {cert}); WoU Box at "
          + ", ".join(sorted(server.boxes)) + (" only" if args.box_only else ""), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
