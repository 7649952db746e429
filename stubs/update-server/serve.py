#!/usr/bin/env python3
"""Stand-in for the launcher's HTTPS update server (manifestUrl, manifestUrl + ".sig" and the file
URLs on the same host and port). It serves the static files of one folder over HTTPS on
127.0.0.1 with Python's http.server wrapped in ssl, using a certificate the test makes.

usage: serve.py ROOT CERT KEY PORTFILE
Binds a free port, writes it to PORTFILE, and serves until it is killed.
"""
import functools, http.server, ssl, sys

root, cert, key, port_file = sys.argv[1:5]


class Handler(http.server.SimpleHTTPRequestHandler):
    def log_message(self, *args):
        pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), functools.partial(Handler, directory=root))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
with open(port_file + ".tmp", "w") as f:
    f.write(str(server.server_address[1]))
import os
os.replace(port_file + ".tmp", port_file)
server.serve_forever()
