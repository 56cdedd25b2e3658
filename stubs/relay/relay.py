#!/usr/bin/env python3
"""Stand-in for the relay site (the account server every module talks to).

It is NOT the real site: a small loopback HTTP server, Python 3 standard library only, that speaks
the part of the site's `{success, message, data}` API the program calls. State lives in memory and is
seeded from a JSON file (users with password and quota, groups and their models, recent usage logs);
sessions, token keys, desktop codes and order ids are generated at random. The top-up order is a
billing stand-in: every order stays unpaid and there is no way to pay it.

    python3 stubs/relay/relay.py [--host 127.0.0.2] [--port 0] [--seed stubs/relay/seed.json]

Prints the bound port on stdout once it listens (port 0 picks a free one).
"""
import argparse
import html
import ipaddress
import json
import os
import re
import secrets
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

LOCK = threading.Lock()
STATE = {}
TOKEN_FIELDS = ("name", "expired_time", "remain_quota", "unlimited_quota", "model_limits_enabled",
                "model_limits", "allow_ips", "group", "cross_group_retry", "status")


class Fail(Exception):
    def __init__(self, message, status=200):
        super().__init__(message)
        self.status = status


def load(seed_path):
    with open(seed_path, encoding="utf-8") as f:
        seed = json.load(f)
    now = int(time.time())
    users = {}
    for u in seed.get("users", []):
        users[int(u["id"])] = {"id": int(u["id"]), "username": u["username"], "password": u["password"],
                               "quota": int(u.get("quota", 0)), "used_quota": 0,
                               "groups": u.get("groups") or list(seed.get("groups", {}).keys())}
    logs = []
    by_name = {u["username"]: u for u in users.values()}
    for i, entry in enumerate(seed.get("logs", []), 1):
        user = by_name[entry["user"]]
        logs.append({"id": i, "user_id": user["id"], "created_at": now - int(entry.get("ago", 0)), "type": 2,
                     "model_name": entry["model"], "prompt_tokens": int(entry.get("prompt_tokens", 0)),
                     "completion_tokens": int(entry.get("completion_tokens", 0)),
                     "quota": int(entry.get("quota", 0)), "token_name": entry.get("token_name", ""),
                     "username": user["username"]})
    STATE.update(users=users, groups=seed.get("groups", {}), logs=logs, sessions={}, tokens={},
                 next_token=1, codes={}, orders={})


def public_token(t):
    view = {k: v for k, v in t.items() if k != "key"}
    view["key"] = t["key"][:4] + "**********" + t["key"][-4:]
    return view


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        pass

    def do_GET(self):
        self.dispatch("GET")

    def do_POST(self):
        self.dispatch("POST")

    def do_PUT(self):
        self.dispatch("PUT")

    def send(self, status, payload, content_type="application/json; charset=utf-8", cookie=None):
        body = payload if isinstance(payload, bytes) else json.dumps(payload, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        if cookie is not None:
            self.send_header("Set-Cookie", "session=" + cookie + "; Path=/; HttpOnly")
        self.end_headers()
        self.wfile.write(body)

    def dispatch(self, method):
        url = urlsplit(self.path)
        query = {k: v[-1] for k, v in parse_qs(url.query).items()}
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        try:
            if url.path == "/v1/models" and method == "GET":
                return self.models()
            if url.path.startswith("/topup/checkout/"):
                return self.checkout(url.path.rsplit("/", 1)[-1])
            body = json.loads(raw.decode("utf-8")) if raw.strip() else {}
            with LOCK:
                cookie, data = self.api(method, url.path, query, body)
            self.send(200, {"success": True, "message": "", "data": data}, cookie=cookie)
        except Fail as e:
            self.send(e.status, {"success": False, "message": str(e), "data": None})
        except (ValueError, KeyError, TypeError) as e:
            self.send(400, {"success": False, "message": "请求格式错误：" + type(e).__name__, "data": None})

    # ------------------------------------------------------------------ account API (envelope)
    def user(self):
        match = re.search(r"(?:^|;\s*)session=([^;]+)", self.headers.get("Cookie") or "")
        uid = STATE["sessions"].get(match.group(1)) if match else None
        if uid is None:
            raise Fail("未登录或登录已过期", 401)
        header = self.headers.get("New-Api-User")
        if header is not None and header.strip() != str(uid):
            raise Fail("New-Api-User 与当前登录用户不符", 401)
        return STATE["users"][uid]

    def api(self, method, path, query, body):
        if method == "POST" and path == "/api/user/login":
            for u in STATE["users"].values():
                if u["username"] == body.get("username") and u["password"] == body.get("password"):
                    session = secrets.token_urlsafe(24)
                    STATE["sessions"][session] = u["id"]
                    return session, {"id": u["id"], "username": u["username"], "display_name": u["username"],
                                     "group": "default"}
            raise Fail("用户名或密码错误")
        u = self.user()
        if method == "GET" and path == "/api/user/self":
            return None, {"id": u["id"], "username": u["username"], "quota": u["quota"],
                          "used_quota": u["used_quota"], "group": "default"}
        if method == "GET" and path == "/api/user/self/groups":
            return None, {g: {"ratio": STATE["groups"][g].get("ratio", 1), "desc": g}
                          for g in u["groups"] if g in STATE["groups"]}
        if path == "/api/token/":
            return None, self.tokens(method, u, query, body)
        if method == "POST" and path == "/api/token/batch/keys":
            keys = {str(i): STATE["tokens"][i]["key"] for i in map(int, body.get("ids") or [])
                    if i in STATE["tokens"] and STATE["tokens"][i]["user_id"] == u["id"]}
            if not keys:
                raise Fail("没有可读取的令牌")
            return None, {"keys": keys}
        match = re.fullmatch(r"/api/token/(\d+)/key", path)
        if method == "POST" and match:
            t = STATE["tokens"].get(int(match.group(1)))
            if t is None or t["user_id"] != u["id"]:
                raise Fail("令牌不存在")
            return None, {"key": t["key"]}
        if method == "GET" and path == "/api/log/self":
            start, end = int(query.get("start_timestamp") or 0), int(query.get("end_timestamp") or 0)
            rows = [dict(l) for l in reversed(STATE["logs"]) if l["user_id"] == u["id"]
                    and l["created_at"] >= start and (not end or l["created_at"] <= end)
                    and (not query.get("type") or str(l["type"]) == query["type"])
                    and (not query.get("model_name") or l["model_name"] == query["model_name"])]
            return None, self.page(rows, query)
        if method == "POST" and path == "/api/user/auth/desktop/issue":
            code = secrets.token_urlsafe(32)
            expires = int(time.time()) + 60
            STATE["codes"][code] = {"user_id": u["id"], "expires_at": expires}
            return None, {"code": code, "expires_at": expires}
        if method == "POST" and path == "/api/user/topup/order":
            amount = body.get("amount")
            if isinstance(amount, bool) or not isinstance(amount, (int, float)) or amount <= 0:
                raise Fail("充值金额无效")
            order_id = "T" + secrets.token_hex(8)
            STATE["orders"][order_id] = {"order_id": order_id, "user_id": u["id"], "amount": amount,
                                         "status": "unpaid", "created_at": int(time.time())}
            host = self.headers.get("Host") or "%s:%d" % self.server.server_address[:2]
            return None, {"order_id": order_id, "checkout_url": "http://%s/topup/checkout/%s" % (host, order_id),
                          "form": {"order_id": order_id, "amount": str(amount), "subject": "余额充值"}}
        match = re.fullmatch(r"/api/user/topup/order/([A-Za-z0-9]+)", path)
        if method == "GET" and match:
            order = STATE["orders"].get(match.group(1))
            if order is None or order["user_id"] != u["id"]:
                raise Fail("订单不存在")
            return None, {"order_id": order["order_id"], "amount": order["amount"], "status": "unpaid"}
        raise Fail("接口不存在：" + method + " " + path, 404)

    def page(self, rows, query):
        p, size = max(int(query.get("p") or 1), 1), max(min(int(query.get("page_size") or 10), 100), 1)
        return {"items": rows[(p - 1) * size:p * size], "total": len(rows), "page": p, "page_size": size}

    def tokens(self, method, u, query, body):
        if method == "GET":
            rows = [public_token(t) for t in STATE["tokens"].values() if t["user_id"] == u["id"]]
            return self.page(rows, query)
        fields = {k: body[k] for k in TOKEN_FIELDS if k in body}
        if "group" in fields and fields["group"] not in u["groups"]:
            raise Fail("无权使用分组：" + str(fields["group"]))
        if method == "POST":
            if not str(fields.get("name") or "").strip():
                raise Fail("令牌名称不能为空")
            token_id = STATE["next_token"]
            STATE["next_token"] += 1
            key = secrets.token_urlsafe(36)
            while key[:2].lower() == "sk":  # the client writes keys as "sk-" + key; keep that reversible
                key = secrets.token_urlsafe(36)
            t = {"id": token_id, "user_id": u["id"], "key": key, "status": 1,
                 "expired_time": -1, "remain_quota": 0, "unlimited_quota": False, "model_limits_enabled": False,
                 "model_limits": "", "allow_ips": "", "group": "default", "cross_group_retry": False,
                 "created_time": int(time.time()), "used_quota": 0}
            t.update(fields)
            STATE["tokens"][token_id] = t
            return public_token(t)
        if method == "PUT":
            t = STATE["tokens"].get(int(body.get("id") or 0))
            if t is None or t["user_id"] != u["id"]:
                raise Fail("令牌不存在")
            t.update(fields)
            return public_token(t)
        raise Fail("接口不存在：" + method + " /api/token/", 404)

    # ------------------------------------------------------------------ model list (OpenAI style)
    def models(self):
        auth = self.headers.get("Authorization") or ""
        key = auth[7:].strip() if auth.startswith("Bearer ") else ""
        key = key[3:] if key.startswith("sk-") else key
        with LOCK:
            t = next((t for t in STATE["tokens"].values() if key and t["key"] == key), None)
            expired = t is not None and t["expired_time"] not in (-1, 0) and t["expired_time"] < time.time()
            if t is None or t["status"] != 1 or expired:
                return self.send(401, {"error": {"message": "无效的令牌", "type": "invalid_request_error"}})
            names = list(STATE["groups"].get(t["group"], {}).get("models", []))
            if t["model_limits_enabled"]:
                allowed = [m.strip() for m in str(t["model_limits"]).split(",")]
                names = [m for m in names if m in allowed]
        self.send(200, {"object": "list", "data": [{"id": m, "object": "model", "created": 0, "owned_by": "relay"}
                                                   for m in names]})

    # ------------------------------------------------------------------ billing stand-in page
    def checkout(self, order_id):
        with LOCK:
            order = STATE["orders"].get(order_id)
        if order is None:
            return self.send(404, "订单不存在".encode("utf-8"), "text/plain; charset=utf-8")
        page = ("<!doctype html><meta charset='utf-8'><title>订单 %s</title><h1>充值订单 %s</h1>"
                "<p>金额：%s</p><p id='status'>状态：未支付</p>"
                "<p>（本地中转站替身：不收款，订单始终未支付。）</p>") % (
            html.escape(order_id), html.escape(order_id), html.escape(str(order["amount"])))
        self.send(200, page.encode("utf-8"), "text/html; charset=utf-8")


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    parser = argparse.ArgumentParser(description="Relay-site stand-in (loopback only)")
    parser.add_argument("--host", default="127.0.0.2")
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--seed", default=os.path.join(here, "seed.json"))
    args = parser.parse_args()
    if args.host != "localhost" and not ipaddress.ip_address(args.host).is_loopback:
        parser.error("the stand-in listens on loopback addresses only")
    load(args.seed)
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    server.daemon_threads = True
    print(server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
