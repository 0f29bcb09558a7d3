# Shared HTTP plumbing of the stand-ins in stubs/ (search node, model endpoint, quota service):
# JSON replies, request bodies (also chunked, as .NET's PostAsJsonAsync sends them), one log line
# per request, and a loopback server that stops cleanly on SIGTERM.
import json
import signal
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit


class StandinHandler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    log_name = "stand-in"

    def read_body(self):
        """The request body, whether sent with Content-Length or chunked."""
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        data = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
            if size == 0:
                while self.rfile.readline().strip():  # trailers
                    pass
                return data
            data += self.rfile.read(size)
            self.rfile.readline()

    def reply(self, status, payload, headers=()):
        data = b"" if payload is None else json.dumps(payload, ensure_ascii=False).encode()
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def log_request(self, code="-", size="-"):
        path = urlsplit(self.path).path  # a query may hold a token: keep it out of the log
        sys.stderr.write(f"{self.log_name} {self.client_address[0]} {self.command} {path} {code}\n")

    def log_error(self, *args):
        pass  # the request line is logged once by log_request


def serve(handler, host, port, banner):
    """Serves until SIGTERM or SIGINT."""
    server = ThreadingHTTPServer((host, port), handler)
    server.daemon_threads = True
    stop = lambda *_: threading.Thread(target=server.shutdown, daemon=True).start()
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    sys.stderr.write(f"{banner} listening on http://{host}:{server.server_address[1]}\n")
    try:
        server.serve_forever()
    finally:
        server.server_close()
