#!/usr/bin/env python3
# Stand-in for the image analysis quota (billing) service that
# src/Store.Modules.CloudProduct/Services/ImageAnalysisQuotaService.cs calls; the real service is
# not available here. It is NOT the real product: quotas live in memory only and a restart
# forgets them. Every user starts unpaid, with quota 0.
#
#   POST /wxxd_user/GetUserImageAnalysisQuota?token=<key>&username=<name>
#        -> {"Code": 200, "Msg": "操作成功", "Data": <remaining quota>}
#   POST /wxxd_user/UseImageAnalysisQuota?token=<key>&username=<name>
#        -> {"Code": 200, "Msg": "操作成功", "Data": <remaining quota>} after taking one unit, or
#           {"Code": 2001, "Msg": "图片解析额度不足", "Data": 0} when the quota is 0 (nothing taken).
#   Both answer HTTP 200 with a business code: 401 for a wrong token (Data 0 then, so the caller's
#   ApiResult<int> still parses).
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
import sys
import threading
from urllib.parse import parse_qs, urlsplit

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
from standin import StandinHandler, serve  # noqa: E402

API_KEY = "local-quota-key"
QUOTAS = {}  # user name -> remaining image analyses
LOCK = threading.Lock()


def result(code, msg, data=None):
    return {"Code": code, "Msg": msg, "Data": data}


def quota_call(action, params):
    if params.get("token") != API_KEY:
        return result(401, "token 无效", 0)
    user = params.get("username")
    with LOCK:
        left = QUOTAS.get(user, 0)
        if action == "GetUserImageAnalysisQuota":
            return result(200, "操作成功", left)
        if left <= 0:
            return result(2001, "图片解析额度不足", 0)
        QUOTAS[user] = left - 1
        return result(200, "操作成功", left - 1)


def grant(body):
    with LOCK:
        QUOTAS[body["userName"]] = body["quota"]
    return result(200, "操作成功", body["quota"])


class Handler(StandinHandler):
    server_version = "quota-service-standin"
    log_name = "quota-service"

    def do_POST(self):
        url = urlsplit(self.path)
        params = {k: v[-1] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        raw = self.read_body()
        action = url.path.rstrip("/")
        if action in ("/wxxd_user/GetUserImageAnalysisQuota", "/wxxd_user/UseImageAnalysisQuota"):
            return self.reply(200, quota_call(action.rsplit("/", 1)[1], params))
        if action == "/test/grant":
            if not ipaddress.ip_address(self.client_address[0]).is_loopback:
                return self.reply(403, result(403, "/test/grant is only answered to loopback callers"))
            return self.reply(200, grant(json.loads(raw.decode("utf-8-sig"))))
        self.reply(404, result(404, f"未找到 {url.path}"))


def main():
    global API_KEY
    parser = argparse.ArgumentParser(description="image analysis quota stand-in (not the real service)")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=18082)
    parser.add_argument("--api-key", default=os.environ.get("QUOTA_API_KEY") or "local-quota-key")
    args = parser.parse_args()
    API_KEY = args.api_key
    serve(Handler, args.host, args.port, "quota service stand-in")


if __name__ == "__main__":
    main()
