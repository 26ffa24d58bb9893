#!/usr/bin/env python3
"""Stand-in for the realm's web service (https://realm-launcher.example/), the release host
(https://release-host.example/) and the game server's server-list ping, all on this machine.
Accounts are kept in a JSON file and checked for real; the release manifest is built from the
files in --release and signed with release-private.pem, the private half of release-public.xml.
Usage: realm_stub.py --cert C --key K --release DIR --state DIR [--launcher EXE --launcher-version V]
"""
import argparse, hashlib, hmac, json, os, re, secrets, socket, ssl, struct, subprocess, threading, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
a = argparse.ArgumentParser()
for name in ("--cert", "--key", "--release", "--state", "--launcher", "--launcher-version"):
    a.add_argument(name)
a.add_argument("--port", type=int, default=443)
a.add_argument("--game-port", type=int, default=25565)
args = a.parse_args()
lock = threading.Lock()
accounts_file = os.path.join(args.state, "accounts.json")
accounts = json.load(open(accounts_file)) if os.path.exists(accounts_file) else {}
sessions, remembered, joined = {}, {}, set()
PROFILE = {"id": "technomagicrpg", "title": "TechnoMagicRPG", "minecraft": "1.7.10", "description": "Технологии и магия",
           "servers": [{"name": "TechnoMagicRPG", "address": "127.0.0.1:%d" % args.game_port}]}


def sign(raw):
    return subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(HERE, "release-private.pem")],
                          input=raw, capture_output=True, check=True).stdout


def digest(path):
    return hashlib.sha256(open(path, "rb").read()).hexdigest()


def manifest():
    files = []
    for folder, _, names in os.walk(args.release):
        for n in sorted(names):
            full = os.path.join(folder, n)
            rel = os.path.relpath(full, args.release).replace(os.sep, "/")
            files.append({"path": rel, "sha256": digest(full), "size": os.path.getsize(full), "seed": rel.startswith("game/config/")})
    return json.dumps({"release": "2026.12.1", "displayName": "Northglow", "mainClass": "Game",
                       "classpath": ["libraries/game-standin.jar"], "arguments": [], "files": files}).encode()


def skin():
    raw = b"".join(b"\0" + b"\x60\x40\x30\xff" * 64 for _ in range(64))
    chunk = lambda t, d: struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d))
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", 64, 64, 8, 6, 0, 0, 0)) + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b"")


def password_hash(password, salt):
    return hashlib.pbkdf2_hmac("sha256", password.encode(), bytes.fromhex(salt), 100000).hex()


def session(nickname):
    token = secrets.token_hex(24)
    sessions[token] = nickname
    return {"nickname": nickname, "token": token, "profiles": [PROFILE]}


class Refused(Exception):
    def __init__(self, status, text):
        self.status, self.text = status, text


def api(path, body, token):
    nickname = sessions.get(token)
    if path == "health":
        return {"ok": True}
    if path == "auth/register":
        if not re.fullmatch(r"[A-Za-z0-9_]{3,16}", body.get("nickname") or ""):
            raise Refused(400, "Ник: 3–16 букв латиницей, цифр или подчёркиваний.")
        if not 8 <= len(body.get("password") or "") <= 64:
            raise Refused(400, "Пароль: от 8 до 64 символов.")
        if body.get("confirmation") != body["password"]:
            raise Refused(400, "Пароли не совпадают.")
        if body["nickname"].lower() in (n.lower() for n in accounts):
            raise Refused(409, "Этот ник уже занят.")
        salt = secrets.token_hex(16)
        accounts[body["nickname"]] = {"salt": salt, "hash": password_hash(body["password"], salt)}
        json.dump(accounts, open(accounts_file, "w"))
        return session(body["nickname"])
    if path == "auth/login":
        account = accounts.get(body.get("nickname") or "")
        if not account or not hmac.compare_digest(account["hash"], password_hash(body.get("password") or "", account["salt"])):
            raise Refused(401, "Неверный логин или пароль.")
        return session(body["nickname"])
    if path == "auth/resume" or path == "auth/forget":
        owner = remembered.pop(body.get("rememberToken"), None)
        if path == "auth/forget":
            return {}
        if owner is None:
            raise Refused(401, "Сохранённый вход устарел.")
        reply = session(owner)
        reply["rememberToken"] = secrets.token_hex(32)
        remembered[reply["rememberToken"]] = owner
        return reply
    if nickname is None:
        raise Refused(401, "Сессия истекла. Войди снова.")
    if path == "auth/remember":
        reply = {"nickname": nickname, "token": token, "profiles": [PROFILE], "rememberToken": secrets.token_hex(32)}
        remembered[reply["rememberToken"]] = nickname
        return reply
    if path == "logout":
        sessions.pop(token, None)
        joined.discard(nickname)
        return {}
    if path == "play":
        if body.get("id") != PROFILE["id"]:
            raise Refused(404, "Сборка не найдена.")
        joined.add(nickname)
        return {"joinId": secrets.token_hex(24)}
    raise Refused(404, "Не найдено.")


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, data, kind="application/json; charset=utf-8"):
        if isinstance(data, dict):
            data = json.dumps(data, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.handle_any(None)

    def do_POST(self):
        self.handle_any(json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}"))

    def handle_any(self, body):
        host, path = self.headers.get("Host", "").split(":")[0], self.path.split("?")[0]
        try:
            if host == "release-host.example":
                return self.release_host(path)
            if path == "/manifest.json":
                return self.reply(200, manifest())
            if path == "/manifest.sig":
                return self.reply(200, sign(manifest()))
            if path.startswith("/files/"):
                full = os.path.realpath(os.path.join(args.release, path[7:]))
                if not full.startswith(os.path.realpath(args.release) + os.sep) or not os.path.isfile(full):
                    raise Refused(404, "Файл не найден.")
                return self.reply(200, open(full, "rb").read(), "application/octet-stream")
            m = re.fullmatch(r"/api/skin/([A-Za-z0-9_]{3,16})\.png", path)
            if m:
                return self.reply(200, skin(), "image/png")
            if not path.startswith("/api/"):
                raise Refused(404, "Не найдено.")
            token = (self.headers.get("Authorization") or "").replace("Bearer ", "")
            with lock:
                self.reply(200, api(path[5:], body or {}, token))
        except Refused as refused:
            self.reply(refused.status, {"error": refused.text})

    def release_host(self, path):
        if not args.launcher:
            raise Refused(404, "Нет выпуска.")
        version = args.launcher_version
        descriptor = json.dumps({"version": version, "path": "launcher/%s/Launcher.exe" % version,
                                 "sha256": digest(args.launcher), "size": os.path.getsize(args.launcher)}).encode()
        if path == "/launcher/stable.json":
            return self.reply(200, descriptor)
        if path == "/launcher/stable.sig":
            return self.reply(200, sign(descriptor))
        if path == "/launcher/%s/Launcher.exe" % version:
            return self.reply(200, open(args.launcher, "rb").read(), "application/octet-stream")
        raise Refused(404, "Не найдено.")


def varint(value):
    out = b""
    while True:
        b = value & 0x7F
        value >>= 7
        out += bytes([b | (0x80 if value else 0)])
        if not value:
            return out


def read_varint(conn):
    value = 0
    for shift in range(0, 35, 7):
        b = conn.recv(1)
        if not b:
            raise EOFError
        value |= (b[0] & 0x7F) << shift
        if not b[0] & 0x80:
            return value
    raise ValueError


def ping(conn):
    """Server-list ping: handshake, status request, status reply with the player counts."""
    with conn:
        for _ in range(2):
            length = read_varint(conn)
            while length > 0:
                length -= len(conn.recv(length))
        status = json.dumps({"version": {"name": "1.7.10", "protocol": 5}, "players": {"max": 20, "online": len(joined)},
                             "description": {"text": "TechnoMagicRPG"}}).encode()
        packet = varint(0) + varint(len(status)) + status
        conn.sendall(varint(len(packet)) + packet)


def game_server():
    listener = socket.create_server(("127.0.0.1", args.game_port))
    while True:
        conn, _ = listener.accept()
        threading.Thread(target=lambda: ping(conn), daemon=True).start()


threading.Thread(target=game_server, daemon=True).start()
server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(args.cert, args.key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
