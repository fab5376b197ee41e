#!/usr/bin/env python3
"""Stand-in for SaludVisual's licence server: it always refuses.

Every GET on 127.0.0.1 gets HTTP 403 with {"activated": false}; each request's path is printed.

    python3 stubs/license_server.py [PORT]     (PORT 0 or none: a free port)
It prints the port it listens on as its first line.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        print(self.path, flush=True)
        data = json.dumps({'activated': False}).encode()
        self.send_response(403)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == '__main__':
    server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
