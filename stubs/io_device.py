# Stand-in for one IO device (outside hardware, not rebuilt here): a tiny HTTP server on
# 127.0.0.1 whose page holds the lines the device would send, e.g. "var PBBIN = 0101;".
# Usage: python3 stubs/io_device.py PORT NAME=BITS ...   (Python 3 standard library only)
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

port = int(sys.argv[1])
body = "  ".join("var %s = %s;" % tuple(pair.split("=", 1)) for pair in sys.argv[2:]).encode()


class Device(BaseHTTPRequestHandler):
    def do_GET(self):
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", port), Device).serve_forever()
