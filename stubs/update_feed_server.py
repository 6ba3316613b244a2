#!/usr/bin/python3
"""Stand-in for Py Editor's update feed, for tests and for trying the update check.

It serves, at any path ending in .json, the manifest UpdateFeed reads:
{"version", "notes", "downloads": {"x64"|"arm64"|"x86": {"url", "sha256", "size"}}}, built on
each request from the installer file it is given (its SHA-256 and size), so the manifest always
describes that file. UpdateFeed accepts only https download URLs and this stand-in speaks plain
HTTP, so the manifest names the file at https://127.0.0.1:<port>/ and the download and install
steps are out of its reach: it covers the check and the offer.

Start: /usr/bin/python3 stubs/update_feed_server.py --version 9.9.0 --installer FILE [--notes TEXT] [--port N]
Point the app at it: set PYEDITOR_UPDATE_FEED=<first output line>latest.json before starting the app.
"""
import argparse
import hashlib
import json
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def do_GET(self):
        if not self.path.split("?")[0].endswith(".json"):
            self.send_error(404)
            return
        arguments = self.server.arguments
        with open(arguments.installer, "rb") as installer:
            content = installer.read()
        name = os.path.basename(arguments.installer)
        download = {"url": f"https://127.0.0.1:{self.server.server_port}/{name}",
                    "sha256": hashlib.sha256(content).hexdigest(), "size": len(content)}
        data = json.dumps({"version": arguments.version, "notes": arguments.notes,
                           "downloads": {architecture: download for architecture in ("x64", "arm64", "x86")}}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--version", required=True)
    parser.add_argument("--installer", required=True)
    parser.add_argument("--notes", default="")
    arguments = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", arguments.port), Handler)
    server.arguments = arguments
    print(f"http://127.0.0.1:{server.server_port}/", flush=True)
    server.serve_forever()
