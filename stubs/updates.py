#!/usr/bin/env python3
"""Stand-in for the update server that Updater names (http://updates.example/...), reached as the
HTTP proxy that http_proxy names, so the program's URLs stay as they are.

Usage: updates.py LIST RELEASE [PORT]
Serves LIST (the update list, in the form of UpdateDB.MLU here) for .../UpdateDB.MLU and RELEASE
for the download of the same file name; both are read at every request. Port 8080 unless given.
"""
import http.server, os, sys


class UpdateServer(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        name = self.path.rsplit("/", 1)[-1]
        files = {"UpdateDB.MLU": sys.argv[1], os.path.basename(sys.argv[2]): sys.argv[2]}
        if not self.path.startswith("http://updates.example/") or name not in files:
            self.send_error(404)
            return
        with open(files[name], "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


port = int(sys.argv[3]) if len(sys.argv) > 3 else 8080
http.server.ThreadingHTTPServer(("127.0.0.1", port), UpdateServer).serve_forever()
