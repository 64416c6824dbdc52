#!/usr/bin/env python3
"""Stand-in for the records service that -postinstall reports each install to.

Usage: records.py <port> <file>. It listens on 127.0.0.1:<port> and is reached by starting the
program with http_proxy=http://127.0.0.1:<port>, so the request for the service's address comes
here as a proxy request. A GET to .../__svc/installer/record.aspx appends one line with the p, v,
b and t query values to <file> and is answered 200; any other path gets 404.
"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit


class RecordHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if not url.path.endswith("/__svc/installer/record.aspx"):
            self.answer(404, b"not found")
            return
        query = parse_qs(url.query, keep_blank_values=True)
        line = " ".join("%s=%s" % (name, query.get(name, [""])[0]) for name in ("p", "v", "b", "t"))
        with open(sys.argv[2], "a", encoding="utf-8") as records:
            records.write(line + "\n")
        self.answer(200, b"OK")

    def answer(self, status, body):
        self.send_response(status)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), RecordHandler).serve_forever()
