#!/usr/bin/env python3
# Stand-in for the Festplattenwarner update server (downloads.example). An HTTPS server on
# 127.0.0.1:443 that serves /Festplattenwarner/version.json, describing a newer version and the
# setup it serves, with setup_sha256 and setup_size computed from that file, and the setup itself
# at /Festplattenwarner/downloads/FestplattenwarnerSetup.exe. Requests are logged to stderr.
# Usage: server.py CERT KEY SETUP VERSION
import hashlib, http.server, json, os, ssl, sys

cert, key, setup, version = sys.argv[1:5]
base = "https://downloads.example/Festplattenwarner/"
with open(setup, "rb") as f:
    payload = f.read()
manifest = json.dumps({
    "version": version,
    "setup": base + "downloads/FestplattenwarnerSetup.exe",
    "setup_sha256": hashlib.sha256(payload).hexdigest(),
    "setup_size": len(payload),
    "url": base,
}, indent=2).encode("utf-8")


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        routes = {"/Festplattenwarner/version.json": ("application/json", manifest),
                  "/Festplattenwarner/downloads/FestplattenwarnerSetup.exe": ("application/octet-stream", payload)}
        if self.path not in routes:
            self.send_error(404)
            return
        kind, body = routes[self.path]
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
