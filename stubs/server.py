#!/usr/bin/env python3
"""Stand-in for the setup server and the log service, on 127.0.0.1, reached through http_proxy
whatever host a URL names; an HTTPS request (a CONNECT) goes on over TLS with the certificate
given. A GET is answered with the file of that path from the folder given; a POST's body is
recorded, one line each, in posts.log in that folder and answered with 200.

Usage: server.py FOLDER PORT CERT KEY
"""
import http.server
import os
import ssl
import sys
import urllib.parse

folder, port = sys.argv[1], int(sys.argv[2])
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(sys.argv[3], sys.argv[4])


class Handler(http.server.BaseHTTPRequestHandler):
    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.request = tls.wrap_socket(self.request, server_side=True)
        self.setup()
        self.handle()

    def do_GET(self):
        path = os.path.join(folder, urllib.parse.urlsplit(self.path).path.lstrip("/"))
        if not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        with open(os.path.join(folder, "posts.log"), "ab") as f:
            f.write(body.replace(b"\n", b" ") + b"\n")
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()


http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
