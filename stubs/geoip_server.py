#!/usr/bin/env python3
"""Stand-in for the IP-geolocation web service that SaludVisual's LocationService asks.

Answers every GET on 127.0.0.1 from a table file, read anew for each request, whose lines are
"caller-address latitude longitude" ('#' starts a comment): a known caller gets
{"status": "success", "lat": ..., "lon": ...}, any other gets HTTP 404 with status "fail".

    python3 stubs/geoip_server.py TABLE [PORT]     (PORT 0 or none: a free port)
It prints the port it listens on as its first line.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def lookup(table, address):
    with open(table, encoding='utf-8') as f:
        for line in f:
            parts = line.split('#', 1)[0].split()
            if len(parts) == 3 and parts[0] == address:
                return float(parts[1]), float(parts[2])
    return None


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        found = lookup(self.server.table, self.client_address[0])
        if found:
            status, body = 200, {'status': 'success', 'lat': found[0], 'lon': found[1]}
        else:
            status, body = 404, {'status': 'fail', 'message': 'unknown address'}
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == '__main__':
    server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
    server.table = sys.argv[1]
    print(server.server_address[1], flush=True)
    server.serve_forever()
