#!/usr/bin/env python3
"""Stand-in for the reports.example report server, which can't be had here.

Binds to 127.0.0.1, stores the body of each POST, byte for byte, as a new file in the
folder given, and answers with that file's name. Start it with
    python3 stubs/report-receiver/receiver.py [PORT] [FOLDER]
(default 8765 and ./received-reports), then point RetroKelvin PRO at it by writing
http://127.0.0.1:PORT/ into report-url.txt in its settings folder.
"""
import http.server
import itertools
import os
import sys
import time

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
FOLDER = sys.argv[2] if len(sys.argv) > 2 else "received-reports"
COUNTER = itertools.count(1)


class Receiver(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        name = "report-%s-%d.txt" % (time.strftime("%Y%m%d-%H%M%S"), next(COUNTER))
        with open(os.path.join(FOLDER, name), "wb") as f:
            f.write(body)
        answer = ("stored as %s (%d bytes)" % (name, len(body))).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)


if __name__ == "__main__":
    os.makedirs(FOLDER, exist_ok=True)
    server = http.server.HTTPServer(("127.0.0.1", PORT), Receiver)
    print("report receiver on http://127.0.0.1:%d/ storing into %s" % (PORT, os.path.abspath(FOLDER)), flush=True)
    server.serve_forever()
