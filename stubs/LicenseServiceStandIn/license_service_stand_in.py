#!/usr/bin/env python3
"""STAND-IN for the vendor's licence service, which cannot be had here.

It is not the real service: it refuses every request (any method, any path) with HTTP 403 and the
error body the server's LicenseVendorClient reads ({"error": "..."}, LicenseServiceError). It issues,
signs and checks nothing. Point the server at it with Licensing:OnlineCheckUrl=http://127.0.0.1:<port>/.

Usage: python3 license_service_stand_in.py [port]   (default 5399, where the shipped appsettings.json points; 0 picks a free port)
It listens on 127.0.0.1 only and prints "listening on <port>" once ready.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

BODY = json.dumps({"error": "refused by the licence service stand-in: no licence service is available here"}).encode()


class Refuse(BaseHTTPRequestHandler):
    def _refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(BODY)))
        self.end_headers()
        self.wfile.write(BODY)

    do_GET = do_POST = do_PUT = do_DELETE = do_PATCH = _refuse

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5399
    server = ThreadingHTTPServer(("127.0.0.1", port), Refuse)
    print(f"listening on {server.server_address[1]}", flush=True)
    server.serve_forever()
