#!/usr/bin/env python3
# Stand-in for the product's site (not part of the product): serves the files of a folder
# (latest.json, installer, web bundle zip) on 127.0.0.1 and takes POST /api/report, appending
# each body as one line to reports.txt in that folder.
# Usage: python3 site.py PORT FOLDER
import functools, http.server, sys

port, folder = int(sys.argv[1]), sys.argv[2]


class Site(http.server.SimpleHTTPRequestHandler):
    def do_POST(self):
        if self.path.split("?")[0] != "/api/report":
            return self.send_error(404)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        with open(folder + "/reports.txt", "ab") as f:
            f.write(body.replace(b"\r", b" ").replace(b"\n", b" ") + b"\n")
        out = b'{"ok":true}'
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(out)))
        self.end_headers()
        self.wfile.write(out)


http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Site, directory=folder)).serve_forever()
