#!/usr/bin/env python3
# Stand-in for the image analysis quota (billing) service that
# 005_StoreModulesCloudProduct/src/Services/ImageAnalysisQuotaService.cs calls; the real service is
# not available here. It is NOT the real product: quotas live in memory only and a restart
# forgets them. Every user starts unpaid, with quota 0.
#
#   POST /wxxd_user/GetUserImageAnalysisQuota?token=<key>&username=<name>
#        -> {"Code": 200, "Msg": "操作成功", "Data": <remaining quota>}
#   POST /wxxd_user/UseImageAnalysisQuota?token=<key>&username=<name>
#        -> {"Code": 200, "Msg": "操作成功", "Data": <remaining quota>} after taking one unit, or
#           {"Code": 2001, "Msg": "图片解析额度不足", "Data": 0} when the quota is 0 (nothing taken).
#   Both answer HTTP 200 with a business code: 401 for a wrong token, 1001 for an empty username
#   (Data 0 then, so the caller's ApiResult<int> still parses).
#   Property names are PascalCase because the caller reads the Use answer case-sensitively.
#   The token is --api-key, else env QUOTA_API_KEY, else "local-quota-key".
#
# Test-only endpoint (the only way to grant quota; answered only to loopback callers, 403 otherwise):
#   POST /test/grant  {"userName": "<name>", "quota": <n >= 0>}
#        -> sets that user's remaining quota to n; answers {"Code": 200, "Msg": "操作成功", "Data": n}
#
# Usage: python3 server.py [--host 127.0.0.1] [--port 18082] [--api-key KEY]
import argparse
import ipaddress
import json
import os
import signal
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

API_KEY = "local-quota-key"
QUOTAS = {}  # user name -> remaining image analyses
LOCK = threading.Lock()


def result(code, msg, data=None):
    return {"Code": code, "Msg": msg, "Data": data}


def quota_call(action, params):
    if params.get("token") != API_KEY:
        return result(401, "token 无效", 0)
    user = (params.get("username") or "").strip()
    if not user:
        return result(1001, "用户名不能为空", 0)
    with LOCK:
        left = QUOTAS.get(user, 0)
        if action == "GetUserImageAnalysisQuota":
            return result(200, "操作成功", left)
        if left <= 0:
            return result(2001, "图片解析额度不足", 0)
        QUOTAS[user] = left - 1
        return result(200, "操作成功", left - 1)


def grant(body):
    user, quota = body.get("userName") if isinstance(body, dict) else None, body.get("quota") if isinstance(body, dict) else None
    if not isinstance(user, str) or not user.strip():
        return result(1001, "userName 不能为空")
    if isinstance(quota, bool) or not isinstance(quota, int) or quota < 0:
        return result(1001, "quota 必须是不小于 0 的整数")
    with LOCK:
        QUOTAS[user.strip()] = quota
    return result(200, "操作成功", quota)


def read_body(handler):
    """The request body, whether sent with Content-Length or chunked (as .NET's PostAsJsonAsync does)."""
    if handler.headers.get("Transfer-Encoding", "").lower() != "chunked":
        return handler.rfile.read(int(handler.headers.get("Content-Length") or 0))
    data = b""
    while True:
        size = int(handler.rfile.readline().split(b";")[0].strip() or b"0", 16)
        if size == 0:
            while handler.rfile.readline().strip():  # trailers
                pass
            return data
        data += handler.rfile.read(size)
        handler.rfile.readline()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "quota-service-standin"

    def reply(self, status, payload):
        data = json.dumps(payload, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        url = urlsplit(self.path)
        params = {k: v[-1] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        raw = read_body(self)
        action = url.path.rstrip("/")
        if action in ("/wxxd_user/GetUserImageAnalysisQuota", "/wxxd_user/UseImageAnalysisQuota"):
            return self.reply(200, quota_call(action.rsplit("/", 1)[1], params))
        if action == "/test/grant":
            if not ipaddress.ip_address(self.client_address[0]).is_loopback:
                return self.reply(403, result(403, "/test/grant is only answered to loopback callers"))
            try:
                body = json.loads(raw.decode("utf-8-sig") or "null")
            except ValueError:
                return self.reply(400, result(1001, "请求体不是有效的 JSON"))
            return self.reply(200, grant(body))
        self.reply(404, result(404, f"未找到 {url.path}"))

    def do_GET(self):
        self.reply(405, result(405, "请使用 POST"))

    def log_request(self, code="-", size="-"):
        path = urlsplit(self.path).path  # the query holds the token: keep it out of the log
        sys.stderr.write(f"quota-service {self.client_address[0]} {self.command} {path} {code}\n")

    def log_error(self, *args):
        pass  # the request line is logged once by log_request


def main():
    global API_KEY
    parser = argparse.ArgumentParser(description="image analysis quota stand-in (not the real service)")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=18082)
    parser.add_argument("--api-key", default=os.environ.get("QUOTA_API_KEY") or "local-quota-key")
    args = parser.parse_args()
    API_KEY = args.api_key
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    server.daemon_threads = True
    stop = lambda *_: threading.Thread(target=server.shutdown, daemon=True).start()
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    sys.stderr.write(f"quota service stand-in listening on http://{args.host}:{server.server_address[1]}\n")
    try:
        server.serve_forever()
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
