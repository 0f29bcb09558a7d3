#!/usr/bin/env python3
# Stand-in for the chat-completions model endpoint (Qwen, OpenAI-compatible) that
# src/Store.Modules.CloudProduct/Providers/QwenInspectionIntegration.cs calls; the real model
# is not available here. It is NOT the real product and understands no prompt: it reads the
# image(s) sent as data URLs (image_url parts of the messages), runs Debian's tesseract OCR on
# each, and answers the recognized non-empty lines, top to bottom, as the JSON string array that
# the prompt asks for, inside the chat-completions response shape.
#
#   POST <any path ending in /chat/completions, or />   Authorization: Bearer <key>
#        {"model": "...", "messages": [{"role": "user", "content": [
#            {"type": "image_url", "image_url": {"url": "data:image/png;base64,..."}},
#            {"type": "text", "text": "..."}]}], "stream": false}
#   -> {"id", "object": "chat.completion", "created", "model",
#       "choices": [{"index": 0, "message": {"role": "assistant", "content": "[\"line 1\", ...]"},
#                    "finish_reason": "stop"}]}
#
# The only key accepted is --api-key, else env MODEL_API_KEY, else "local-model-key".
# OCR languages: chi_sim+eng when tesseract has chi_sim, else eng (see `tesseract --list-langs`).
#
# Usage: python3 server.py [--host 127.0.0.1] [--port 18081] [--api-key KEY]
import argparse
import base64
import json
import os
import re
import subprocess
import sys
import tempfile
import time
import uuid
from urllib.parse import urlsplit

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
from standin import StandinHandler, serve  # noqa: E402

API_KEY = "local-model-key"
LANGS = "eng"
EXTENSIONS = {"image/jpeg": ".jpg", "image/png": ".png", "image/webp": ".webp"}  # what the caller detects
DATA_URL = re.compile(r"data:([\w.+-]+/[\w.+-]+);base64,(.*)", re.S)


class ApiError(Exception):
    def __init__(self, status, message, type_="invalid_request_error", code=None):
        super().__init__(message)
        self.status, self.message, self.type, self.code = status, message, type_, code

    def body(self):
        return {"error": {"message": self.message, "type": self.type, "param": None, "code": self.code}}


def ocr_languages():
    try:
        out = subprocess.run(["tesseract", "--list-langs"], capture_output=True, text=True, timeout=30).stdout
    except (OSError, subprocess.TimeoutExpired):
        return "eng"
    langs = set(out.split()[1:] if out else [])
    return "chi_sim+eng" if "chi_sim" in langs else "eng"


def images_of(messages):
    """(media type, bytes) of every image_url part (a base64 data URL) of the messages, in order."""
    urls = [part["image_url"]["url"] for message in messages for part in message["content"]
            if part["type"] == "image_url"]
    return [(m.group(1), base64.b64decode(m.group(2))) for m in (DATA_URL.fullmatch(url) for url in urls)]


def recognize(media_type, data):
    """Non-empty text lines that tesseract reads in one image, top to bottom."""
    with tempfile.TemporaryDirectory(prefix="model-endpoint-") as folder:
        path = os.path.join(folder, "image" + EXTENSIONS[media_type])
        with open(path, "wb") as f:
            f.write(data)
        try:
            run = subprocess.run(["tesseract", path, "-", "-l", LANGS], capture_output=True, timeout=300)
        except FileNotFoundError:
            raise ApiError(500, "tesseract is not installed on this machine.", "server_error")
        except subprocess.TimeoutExpired:
            raise ApiError(504, "OCR of the image took too long.", "server_error")
    if run.returncode != 0:
        reason = run.stderr.decode("utf-8", "replace").strip().splitlines()
        raise ApiError(400, "The image could not be read: " + (reason[-1] if reason else "unknown error"),
                       code="invalid_image")
    return [line.strip() for line in run.stdout.decode("utf-8", "replace").splitlines() if line.strip()]


def complete(request):
    model, images = request["model"], images_of(request["messages"])
    lines = [line for media_type, data in images for line in recognize(media_type, data)]
    content = json.dumps(lines, ensure_ascii=False)
    return {"id": "chatcmpl-" + uuid.uuid4().hex, "object": "chat.completion", "created": int(time.time()),
            "model": model,
            "choices": [{"index": 0, "message": {"role": "assistant", "content": content}, "finish_reason": "stop"}]}


class Handler(StandinHandler):
    server_version = "model-endpoint-standin"
    log_name = "model-endpoint"

    def do_POST(self):
        path = urlsplit(self.path).path.rstrip("/")
        raw = self.read_body()
        try:
            if path and not path.endswith("/chat/completions"):
                raise ApiError(404, f"Unknown path {path}; this stand-in serves /chat/completions.", code="not_found")
            auth = self.headers.get("Authorization", "")
            if auth != "Bearer " + API_KEY:
                raise ApiError(401, "Incorrect API key provided.", code="invalid_api_key")
            self.reply(200, complete(json.loads(raw.decode("utf-8-sig"))))
        except ApiError as e:
            self.reply(e.status, e.body())


def main():
    global API_KEY, LANGS
    parser = argparse.ArgumentParser(description="chat-completions OCR stand-in (not the real model)")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=18081)
    parser.add_argument("--api-key", default=os.environ.get("MODEL_API_KEY") or "local-model-key")
    args = parser.parse_args()
    API_KEY, LANGS = args.api_key, ocr_languages()
    serve(Handler, args.host, args.port, f"model endpoint stand-in (tesseract -l {LANGS})")


if __name__ == "__main__":
    main()
