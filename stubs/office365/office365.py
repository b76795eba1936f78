#!/usr/bin/env python3
"""Stand-in for the Microsoft identity platform v2.0 endpoints (login.microsoftonline.com) for the Office 365 Calendar
plug-in: AuthenticationSessionService (setting "office365CalendarPlugin.authorityUrl" points at
http://HOST:PORT/common/oauth2/v2.0, with the plug-in's client id and secret as given below). The plug-in makes no
Microsoft Graph call, so there is none here.

    python3 stubs/office365/office365.py [--port 18193] [--client-id ID] [--client-secret SECRET] [--expires-in 3600]
        [--redirect-uri URI]... [--user user@contoso.example]

GET  /{tenant}/oauth2/v2.0/authorize?client_id&response_type=code&redirect_uri&scope&state[&response_mode=query]
     -> 302 to redirect_uri?code=..&state=.. (what Microsoft does once the user signs in and consents; the code is good
        for one exchange, for that client and redirect_uri, for 10 minutes); unknown client or a redirect_uri not among
        --redirect-uri (when any are given) -> 400 {"error", "error_description"}
POST /{tenant}/oauth2/v2.0/token  (form)
     grant_type=authorization_code: client_id, client_secret, code, redirect_uri (the one the code was given for), scope
     grant_type=refresh_token: client_id, client_secret, refresh_token, scope
     -> {"token_type": "Bearer", "scope", "expires_in", "ext_expires_in", "access_token", "refresh_token"[, "id_token"]}
        (a refresh token is given when the scope asks for offline_access, an id token when it asks for openid; a used
        refresh token stays good, as Microsoft's do); wrong client -> 401 invalid_client; bad code/token -> 400 invalid_grant.
"""
import argparse
import base64
import json
import secrets
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlparse

_lock = threading.Lock()
CONFIG = {}
CODES = {}            # code -> (client_id, redirect_uri, scope, expiry)
REFRESH_TOKENS = {}   # refresh token -> scope
USER = {"oid": str(uuid.uuid4()), "tid": str(uuid.uuid4())}
CODE_LIFETIME = 600


def _b64(data):
    return base64.urlsafe_b64encode(json.dumps(data).encode()).rstrip(b"=").decode()


class Handler(BaseHTTPRequestHandler):
    def _send(self, status, body=None, headers=None):
        data = json.dumps(body).encode() if body is not None else b""
        self.send_response(status)
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        if body is not None:
            self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def _error(self, status, error, description):
        return self._send(status, {"error": error, "error_description": description})

    def _endpoint(self, path):
        parts = path.strip("/").split("/")
        if len(parts) == 4 and parts[1:3] == ["oauth2", "v2.0"]:
            return parts[3]
        return None

    def do_GET(self):
        url = urlparse(self.path)
        if self._endpoint(url.path) != "authorize":
            return self._error(404, "not_found", "No such endpoint.")
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if query.get("client_id") != CONFIG["client_id"]:
            return self._error(400, "unauthorized_client", "AADSTS700016: Application '%s' was not found." % query.get("client_id"))
        if query.get("response_type") != "code":
            return self._error(400, "unsupported_response_type", "Only response_type=code is supported.")
        redirect_uri = query.get("redirect_uri")
        if not redirect_uri or (CONFIG["redirect_uris"] and redirect_uri not in CONFIG["redirect_uris"]):
            return self._error(400, "invalid_request", "AADSTS50011: The redirect URI '%s' does not match the redirect URIs "
                                                       "configured for the application." % redirect_uri)
        if not query.get("scope"):
            return self._error(400, "invalid_request", "The request must contain a 'scope' parameter.")
        code = secrets.token_urlsafe(24)
        with _lock:
            CODES[code] = (query["client_id"], redirect_uri, query["scope"], time.time() + CODE_LIFETIME)
        target = redirect_uri + ("&" if "?" in redirect_uri else "?") + urlencode(
            {"code": code, **({"state": query["state"]} if "state" in query else {})})
        return self._send(302, None, {"Location": target})

    def do_POST(self):
        url = urlparse(self.path)
        if self._endpoint(url.path) != "token":
            return self._error(404, "not_found", "No such endpoint.")
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode()
        form = {k: v[0] for k, v in parse_qs(raw).items()}
        if form.get("client_id") != CONFIG["client_id"] or form.get("client_secret") != CONFIG["client_secret"]:
            return self._error(401, "invalid_client", "AADSTS7000215: Invalid client secret provided.")
        grant = form.get("grant_type")
        with _lock:
            if grant == "authorization_code":
                entry = CODES.pop(form.get("code"), None)
                if entry is None or entry[3] < time.time():
                    return self._error(400, "invalid_grant", "AADSTS70008: The provided authorization code is invalid or expired.")
                if entry[1] != form.get("redirect_uri"):
                    return self._error(400, "invalid_grant", "AADSTS70002: The redirect_uri does not match the one the code was issued for.")
                scope = form.get("scope") or entry[2]
            elif grant == "refresh_token":
                scope = REFRESH_TOKENS.get(form.get("refresh_token"))
                if scope is None:
                    return self._error(400, "invalid_grant", "AADSTS9002313: Invalid refresh token.")
                scope = form.get("scope") or scope
            else:
                return self._error(400, "unsupported_grant_type", "The grant type '%s' is not supported." % grant)
            scopes = scope.split()
            answer = {"token_type": "Bearer", "scope": " ".join(s for s in scopes if s not in ("offline_access", "openid")),
                      "expires_in": CONFIG["expires_in"], "ext_expires_in": CONFIG["expires_in"],
                      "access_token": secrets.token_urlsafe(32)}
            if "offline_access" in scopes:
                answer["refresh_token"] = secrets.token_urlsafe(32)
                REFRESH_TOKENS[answer["refresh_token"]] = scope
        if "openid" in scopes:
            now = int(time.time())
            answer["id_token"] = ".".join([_b64({"typ": "JWT", "alg": "none"}), _b64({
                "aud": CONFIG["client_id"], "iss": "https://login.microsoftonline.com/%s/v2.0" % USER["tid"],
                "iat": now, "nbf": now, "exp": now + CONFIG["expires_in"], "oid": USER["oid"], "sub": USER["oid"],
                "tid": USER["tid"], "preferred_username": CONFIG["user"], "ver": "2.0"}), ""])
        return self._send(200, answer)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=18193)
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--client-id", default="office365-client")
    parser.add_argument("--client-secret", default="office365-secret")
    parser.add_argument("--expires-in", type=int, default=3600)
    parser.add_argument("--redirect-uri", action="append", default=[], help="a redirect URI registered for the application")
    parser.add_argument("--user", default="user@contoso.example", help="the account that signs in")
    args = parser.parse_args()
    CONFIG.update(client_id=args.client_id, client_secret=args.client_secret, expires_in=args.expires_in,
                  redirect_uris=set(args.redirect_uri), user=args.user)
    ThreadingHTTPServer((args.host, args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
