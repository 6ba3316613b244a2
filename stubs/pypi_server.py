#!/usr/bin/python3
"""Stand-in for PyPI, for tests and for trying the app where pypi.org can't be had.

It serves, on 127.0.0.1, the wheels found in one folder, read again on every request so files can
be dropped in while it runs:
  GET /pypi/<name>/json   the JSON lookup PyPIClient.LookupAsync makes (info of the latest version:
                          name, version, summary, requires_python), 404 when absent
  GET /simple/<name>/     a PEP 503 simple index page that pip installs from
  GET /files/<filename>   the wheels the index links to (with #sha256= hashes)
Names and versions come from each wheel's own METADATA.

Start: /usr/bin/python3 stubs/pypi_server.py [--port 8081] <folder of .whl files>
       (its first output line is its URL)
Point pip at it: PIP_INDEX_URL=<URL>simple/ (or index-url in pip.conf); PyPIClient: new PyPIClient("<URL>").
"""
import argparse
import email.parser
import hashlib
import html
import json
import os
import re
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote

folder = "."


def normalize(name):
    # PEP 503: runs of -, _ and . are one "-", and case does not count.
    return re.sub(r"[-_.]+", "-", name).lower()


def version_key(version):
    release = re.match(r"\d+(\.\d+)*", version)
    numbers = tuple(int(part) for part in release.group(0).split(".")) if release else ()
    # A pre-release or dev suffix sorts before the plain release.
    return numbers, 0 if release and release.group(0) != version else 1


def metadata(path):
    """The wheel's core metadata as a message, or None when the file holds none."""
    text = None
    if path.endswith(".whl"):
        with zipfile.ZipFile(path) as archive:
            for member in archive.namelist():
                parts = member.split("/")
                if len(parts) == 2 and parts[0].endswith(".dist-info") and parts[1] == "METADATA":
                    text = archive.read(member).decode("utf-8", "replace")
                    break
    return email.parser.Parser().parsestr(text, headersonly=True) if text else None


def distributions():
    """Every wheel in the folder, grouped by normalized project name."""
    projects = {}
    for filename in sorted(os.listdir(folder)):
        path = os.path.join(folder, filename)
        if not os.path.isfile(path):
            continue
        try:
            info = metadata(path)
        except (OSError, zipfile.BadZipFile):
            continue
        if not info or not info.get("Name") or not info.get("Version"):
            continue
        with open(path, "rb") as handle:
            digest = hashlib.sha256(handle.read()).hexdigest()
        projects.setdefault(normalize(info["Name"]), []).append({
            "filename": filename, "sha256": digest, "name": info["Name"], "version": info["Version"],
            "summary": info.get("Summary") or "", "requires_python": info.get("Requires-Python") or "",
        })
    return projects


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def send(self, status, data, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        path = unquote(self.path.split("?", 1)[0])
        lookup = re.fullmatch(r"/pypi/([^/]+)/json/?", path)
        if lookup:
            files = distributions().get(normalize(lookup.group(1)))
            if not files:
                return self.send(404, json.dumps({"message": "Not Found"}).encode(), "application/json")
            latest = max(files, key=lambda item: version_key(item["version"]))
            body = {"info": {"name": latest["name"], "version": latest["version"], "summary": latest["summary"],
                             "requires_python": latest["requires_python"]}}
            return self.send(200, json.dumps(body).encode(), "application/json")
        project = re.fullmatch(r"/simple/([^/]+)/?", path)
        if project:
            files = distributions().get(normalize(project.group(1)))
            if not files:
                return self.send(404, b"Not Found", "text/plain")
            links = "".join('<a href="/files/%s#sha256=%s"%s>%s</a>\n' % (
                quote(item["filename"]), item["sha256"],
                ' data-requires-python="%s"' % html.escape(item["requires_python"]) if item["requires_python"] else "",
                html.escape(item["filename"])) for item in files)
            return self.send(200, ("<!DOCTYPE html><html><body>\n%s</body></html>" % links).encode(), "text/html")
        served = re.fullmatch(r"/files/([^/]+)", path)
        if served and os.path.isfile(os.path.join(folder, served.group(1))):
            with open(os.path.join(folder, served.group(1)), "rb") as handle:
                return self.send(200, handle.read(), "application/octet-stream")
        self.send(404, b"Not Found", "text/plain")


def main():
    global folder
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8081)
    parser.add_argument("folder", help="folder holding the wheels to serve")
    arguments = parser.parse_args()
    folder = os.path.abspath(arguments.folder)
    server = ThreadingHTTPServer(("127.0.0.1", arguments.port), Handler)
    print("http://127.0.0.1:%d/" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
