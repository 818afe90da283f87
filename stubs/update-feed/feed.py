#!/usr/bin/env python3
"""Stands in for the maker's update feed, which can't be had: serves an update manifest and the
installer files of one folder on 127.0.0.1.

GET /update.json   the manifest {"version", "url", "size", "sha256"} of the installer with the highest
                   version in the folder (a name such as CYDENIX-1.2.0.exe), its size and SHA-256 read
                   from the file at each request; a manifest.json in the folder is served as it is instead
GET /files/NAME    that file

usage: feed.py FOLDER [--port N]    prints the manifest's URL, then serves until stopped
Point the tray program at it with CYDENIX_UPDATE_FEED=<that URL>.
"""
import hashlib
import http.server
import json
import os
import re
import sys

VERSION = re.compile(r"(\d+)\.(\d+)\.(\d+)")


def newest(folder):
    found = []
    for name in os.listdir(folder):
        m = VERSION.search(name)
        if m and os.path.isfile(os.path.join(folder, name)) and name != "manifest.json":
            found.append((tuple(int(p) for p in m.groups()), name))
    return max(found) if found else None


class Feed(http.server.BaseHTTPRequestHandler):
    folder = "."

    def send(self, status, body, kind):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path == "/update.json":
            fixed = os.path.join(self.folder, "manifest.json")
            if os.path.isfile(fixed):
                with open(fixed, "rb") as f:
                    return self.send(200, f.read(), "application/json")
            release = newest(self.folder)
            if release is None:
                return self.send(404, b"no installer", "text/plain")
            version, name = release
            with open(os.path.join(self.folder, name), "rb") as f:
                data = f.read()
            manifest = {
                "version": ".".join(map(str, version)),
                "url": "files/" + name,
                "size": len(data),
                "sha256": hashlib.sha256(data).hexdigest(),
            }
            return self.send(200, json.dumps(manifest).encode(), "application/json")
        if self.path.startswith("/files/"):
            path = os.path.join(self.folder, os.path.basename(self.path[len("/files/"):]))
            if os.path.isfile(path):
                with open(path, "rb") as f:
                    return self.send(200, f.read(), "application/octet-stream")
        self.send(404, b"not found", "text/plain")

    def log_message(self, *args):
        pass


def main():
    if len(sys.argv) < 2:
        sys.exit(__doc__)
    Feed.folder = sys.argv[1]
    port = int(sys.argv[sys.argv.index("--port") + 1]) if "--port" in sys.argv else 0
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Feed)
    print(f"http://127.0.0.1:{server.server_address[1]}/update.json", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
