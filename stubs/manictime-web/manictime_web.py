#!/usr/bin/env python3
"""Stand-in for the maker's version and error-report services: the latest-version call of
LatestVersionChecker (setting "serviceUrls.latestVersionService") and the "/save" call the web UI makes
with what ErrorReportService prepares (setting "serviceUrls.errorReportService").

    python3 stubs/manictime-web/manictime_web.py [--port 18191] [--latest-version 2099.1.0] [--reports-dir DIR]

GET  /latestVersion?application=S{version}&reportsServerInfo=..&coreServerInfo=..
     -> {"version": "<latest>"}: the version it was started with (--latest-version), or, when none was given,
        the asking server's own version (from "application", without the "S"), so the server is up to date.
        400 when "application" is missing or not "S" followed by a version.
POST /save   (body: the ErrorReport XML, DataContract, no namespace)
     -> 200 {"id": n}: the report is checked (root element ErrorReport with Application and Error/Message)
        and stored as DIR/report-n.xml together with DIR/report-n.json (its fields). 400 when it is not a report.
"""
import argparse
import json
import os
import re
import threading
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

VERSION = re.compile(r"^\d+(\.\d+){1,3}$")
_lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    latest_version = None
    reports_dir = "."

    def _send(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlparse(self.path)
        if url.path.rstrip("/") != "/latestVersion":
            return self._send(404, {"error": "not found"})
        query = parse_qs(url.query)
        application = (query.get("application") or [""])[0]
        if not application.startswith("S") or not VERSION.match(application[1:]):
            return self._send(400, {"error": "application must be S followed by the server version"})
        self._send(200, {"version": self.latest_version or application[1:]})

    def do_POST(self):
        url = urlparse(self.path)
        if url.path.rstrip("/") != "/save":
            return self._send(404, {"error": "not found"})
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length)
        try:
            root = ET.fromstring(body)
        except ET.ParseError as e:
            return self._send(400, {"error": "not XML: %s" % e})
        if root.tag != "ErrorReport":
            return self._send(400, {"error": "root element must be ErrorReport"})
        fields = {child.tag: (child.text or "") for child in root if len(child) == 0}
        error = root.find("Error")
        if not fields.get("Application") or error is None or error.find("Message") is None:
            return self._send(400, {"error": "Application and Error/Message are required"})
        fields["Error"] = {child.tag: (child.text or "") for child in error}
        with _lock:
            os.makedirs(self.reports_dir, exist_ok=True)
            n = 1 + sum(1 for f in os.listdir(self.reports_dir) if f.startswith("report-") and f.endswith(".xml"))
            with open(os.path.join(self.reports_dir, "report-%d.xml" % n), "wb") as f:
                f.write(body)
            with open(os.path.join(self.reports_dir, "report-%d.json" % n), "w") as f:
                json.dump(fields, f, indent=2)
        self._send(200, {"id": n})


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=18191)
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--latest-version", help="the version /latestVersion answers")
    parser.add_argument("--reports-dir", default="error-reports", help="where /save stores reports")
    args = parser.parse_args()
    if args.latest_version and not VERSION.match(args.latest_version):
        parser.error("--latest-version must look like 1.2.3")
    Handler.latest_version = args.latest_version
    Handler.reports_dir = args.reports_dir
    ThreadingHTTPServer((args.host, args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
