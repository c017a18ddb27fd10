#!/usr/bin/env python3
# Stand-in for the Veltemex release host veltemex.example, which can't be had here; for tests and local tries only.
# It serves the files of one folder over HTTPS on 127.0.0.1 at /downloads/windows/receiver/<file name>, with
# Content-Length, and answers 404 to anything else. Python 3's standard library only.
# Usage: release-server.py FOLDER CERTIFICATE KEY [PORT]   (PORT defaults to 443)
import http.server
import os
import ssl
import sys

PREFIX = "/downloads/windows/receiver/"


class ReleaseHandler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        name = self.path[len(PREFIX):] if self.path.startswith(PREFIX) else ""
        path = os.path.join(sys.argv[1], name)
        if not name or "/" in name or name in (".", "..") or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as bundle:
            data = bundle.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/zip")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    port = int(sys.argv[4]) if len(sys.argv) > 4 else 443
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[2], sys.argv[3])
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), ReleaseHandler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("Serving %s on https://127.0.0.1:%d%s" % (sys.argv[1], port, PREFIX), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
