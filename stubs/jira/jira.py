#!/usr/bin/env python3
"""Stand-in for Jira Cloud (Atlassian OAuth 2.0 and the Jira REST API v3) for the Jira plug-in: JiraAuthentication
(settings "jiraPlugin.authUrl" and "jiraPlugin.apiUrl" both point here, with "jiraPlugin.clientId" and
"jiraPlugin.clientSecret" as given below) and JiraHttpClient.

    python3 stubs/jira/jira.py [--port 18192] [--client-id ID] [--client-secret SECRET] [--expires-in 3600]
        [--project KEY:Name[:nobrowse]]... [--status Name]...

The site (one, its cloud id made at start) has the projects and issue statuses given (ids 10000, 10001, ... in order).

GET  /authorize?client_id&redirect_uri&state       -> 302 to redirect_uri?code=..&state=.. (what Atlassian does once the
                                                      user allows the app; the code is good for one exchange)
POST /oauth/token  (JSON or form)                  -> {"access_token", "refresh_token", "expires_in", "token_type", "scope"}
     grant_type=authorization_code: client_id, client_secret, code and the redirect_uri it was given for must match;
     grant_type=refresh_token: client_id, client_secret, refresh_token. 401/403 otherwise.
GET  /oauth/token/accessible-resources  (Bearer)   -> [{"id": cloudId, "name", "url", "scopes"}]
GET  /ex/jira/{cloudId}/rest/api/3/project         -> [{"id", "key", "name"}]
GET  /ex/jira/{cloudId}/rest/api/3/status          -> [{"id", "name"}]
GET  /ex/jira/{cloudId}/rest/api/3/mypermissions?projectKey&permissions
     -> {"permissions": {"BROWSE_PROJECTS": {"key", "havePermission"}}} (false for a ":nobrowse" project; 404 unknown project)
Every API call needs a Bearer access token the stub issued and that has not expired (401 otherwise).
"""
import argparse
import json
import secrets
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlparse

_lock = threading.Lock()
CONFIG = {}
CODES = {}           # code -> redirect_uri
ACCESS_TOKENS = {}   # token -> expiry (epoch seconds)
REFRESH_TOKENS = set()
SITE = {"cloud_id": str(uuid.uuid4()), "projects": [], "statuses": []}


class Handler(BaseHTTPRequestHandler):
    def _send(self, status, body=None, headers=None):
        data = json.dumps(body).encode() if body is not None else b""
        self.send_response(status)
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        if body is not None:
            self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def _authorized(self):
        auth = self.headers.get("Authorization") or ""
        if not auth.startswith("Bearer "):
            return False
        with _lock:
            expiry = ACCESS_TOKENS.get(auth[len("Bearer "):])
        return expiry is not None and expiry > time.time()

    def _issue_tokens(self):
        access, refresh = secrets.token_urlsafe(24), secrets.token_urlsafe(24)
        with _lock:
            ACCESS_TOKENS[access] = time.time() + CONFIG["expires_in"]
            REFRESH_TOKENS.add(refresh)
        return {"access_token": access, "refresh_token": refresh, "expires_in": CONFIG["expires_in"],
                "token_type": "Bearer", "scope": "read:jira-work read:jira-user offline_access"}

    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/authorize":
            if query.get("client_id") != CONFIG["client_id"] or not query.get("redirect_uri"):
                return self._send(400, {"error": "invalid_request"})
            code = secrets.token_urlsafe(16)
            with _lock:
                CODES[code] = query["redirect_uri"]
            target = query["redirect_uri"] + ("&" if "?" in query["redirect_uri"] else "?") + urlencode(
                {"code": code, **({"state": query["state"]} if "state" in query else {})})
            return self._send(302, None, {"Location": target})
        if not self._authorized():
            return self._send(401, {"message": "Unauthorized"})
        if url.path == "/oauth/token/accessible-resources":
            return self._send(200, [{"id": SITE["cloud_id"], "name": "stub-site", "url": "http://%s" % self.headers.get("Host"),
                                     "scopes": ["read:jira-work", "read:jira-user"]}])
        prefix = "/ex/jira/%s/rest/api/3/" % SITE["cloud_id"]
        if not url.path.startswith(prefix):
            return self._send(404, {"errorMessages": ["Site or resource not found"]})
        resource = url.path[len(prefix):]
        if resource == "project":
            return self._send(200, [{"id": p["id"], "key": p["key"], "name": p["name"]} for p in SITE["projects"]])
        if resource == "status":
            return self._send(200, SITE["statuses"])
        if resource == "mypermissions":
            project = next((p for p in SITE["projects"] if p["key"] == query.get("projectKey")), None)
            if project is None:
                return self._send(404, {"errorMessages": ["No project could be found with key '%s'." % query.get("projectKey")]})
            names = [n for n in (query.get("permissions") or "").split(",") if n]
            if not names:
                return self._send(400, {"errorMessages": ["The permissions query parameter is required."]})
            return self._send(200, {"permissions": {n: {"key": n, "havePermission": n == "BROWSE_PROJECTS" and project["browse"]}
                                                    for n in names}})
        return self._send(404, {"errorMessages": ["Resource not found"]})

    def do_POST(self):
        url = urlparse(self.path)
        if url.path != "/oauth/token":
            return self._send(404, {"error": "not found"})
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode()
        if (self.headers.get("Content-Type") or "").startswith("application/json"):
            try:
                form = json.loads(raw or "{}")
            except ValueError:
                return self._send(400, {"error": "invalid_request"})
        else:
            form = {k: v[0] for k, v in parse_qs(raw).items()}
        if form.get("client_id") != CONFIG["client_id"] or form.get("client_secret") != CONFIG["client_secret"]:
            return self._send(401, {"error": "access_denied", "error_description": "Unauthorized"})
        grant = form.get("grant_type")
        with _lock:
            if grant == "authorization_code":
                redirect_uri = CODES.pop(form.get("code"), None)
                if redirect_uri is None or redirect_uri != form.get("redirect_uri"):
                    return self._send(403, {"error": "invalid_grant"})
            elif grant == "refresh_token":
                if form.get("refresh_token") not in REFRESH_TOKENS:
                    return self._send(403, {"error": "invalid_grant"})
                REFRESH_TOKENS.discard(form["refresh_token"])
            else:
                return self._send(400, {"error": "unsupported_grant_type"})
        return self._send(200, self._issue_tokens())


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=18192)
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--client-id", default="jira-client")
    parser.add_argument("--client-secret", default="jira-secret")
    parser.add_argument("--expires-in", type=int, default=3600)
    parser.add_argument("--project", action="append", default=[], help="KEY:Name[:nobrowse]")
    parser.add_argument("--status", action="append", default=[], help="an issue status name")
    args = parser.parse_args()
    CONFIG.update(client_id=args.client_id, client_secret=args.client_secret, expires_in=args.expires_in)
    for i, spec in enumerate(args.project):
        parts = spec.split(":")
        if len(parts) < 2:
            parser.error("--project must be KEY:Name[:nobrowse]")
        SITE["projects"].append({"id": str(10000 + i), "key": parts[0], "name": parts[1],
                                 "browse": not (len(parts) > 2 and parts[2] == "nobrowse")})
    SITE["statuses"] = [{"id": str(i + 1), "name": name} for i, name in enumerate(args.status)]
    ThreadingHTTPServer((args.host, args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
