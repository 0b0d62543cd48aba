#!/usr/bin/env python3
"""Stand-in licence server for PRO activation, for tests and tries on this machine.

It serves 127.0.0.1 (port from the first argument, default 8765; 0 picks a free one), prints its
activation URL, and refuses every key: POST /activate with {"key": ..., "machine": ...} always
answers {"ok": false, "message": ...}. Point appconfig.json's LicenseServerUrl at the URL it prints.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write("[licence] " + (fmt % args) + "\n")

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            request = json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            request = {}
        if self.path.rstrip("/") != "/activate":
            status, body = 404, {"ok": False, "message": "not found"}
        elif not str(request.get("key", "")).strip():
            status, body = 400, {"ok": False, "message": "활성화 키가 없습니다."}
        else:
            status, body = 200, {"ok": False, "message": "유효하지 않은 활성화 키입니다. (이 라이선스 서버는 모든 키를 거절합니다.)"}
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("http://127.0.0.1:%d/activate" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
