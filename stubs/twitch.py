#!/usr/bin/env python3
"""Stand-in for Twitch's sign-in server (id.twitch.tv) and API (api.twitch.tv), which are not
rebuilt here: one small server on 127.0.0.1 doing what the launcher calls for. launcher.ini's
twitch_auth= and twitch_api= point the launcher at it (both http://127.0.0.1:PORT).

  POST /oauth2/device    a device code, and a user code to approve on the page verification_uri
  GET, POST /activate    that page: approves a user code for a login
  POST /oauth2/token     the device code grant (authorization_pending until approved), or refresh_token
  GET  /oauth2/validate  "Authorization: OAuth <token>": accepts a live token
  POST /oauth2/revoke    forgets a token
  GET  /helix/users      "Authorization: Bearer <token>": the approving user's id, login and display_name

Usage: python3 stubs/twitch.py [--port 8377] [--lifetime SECONDS]   (an access token's lifetime)
"""
import argparse, html, json, secrets, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

opts = argparse.ArgumentParser()
opts.add_argument('--port', type=int, default=8377)
opts.add_argument('--lifetime', type=int, default=14400)
opts = opts.parse_args()

lock = threading.Lock()
devices = {}    # device code -> {user_code, expires, login}
tokens = {}     # access token -> {login, expires}
refreshes = {}  # refresh token -> login
users = {}      # login -> {id, login, display_name}


def issue(login):
    access, refresh = secrets.token_hex(15), secrets.token_hex(25)
    tokens[access] = {'login': login, 'expires': time.time() + opts.lifetime}
    refreshes[refresh] = login
    return 200, {'access_token': access, 'refresh_token': refresh, 'expires_in': opts.lifetime,
                 'scope': ['user:read:chat'], 'token_type': 'bearer'}


def live(header, kind):
    """The login behind a live token named in an Authorization header of this kind, else None."""
    parts = (header or '').split(' ', 1)
    t = tokens.get(parts[1]) if len(parts) == 2 and parts[0] == kind else None
    return t['login'] if t and t['expires'] > time.time() else None


def refused(status, message):
    return status, {'status': status, 'message': message}


class Twitch(BaseHTTPRequestHandler):
    def do_GET(self):
        self.route({})

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode()
        self.route({k: v[0] for k, v in parse_qs(body).items()})

    def route(self, form):
        url = urlparse(self.path)
        form.update({k: v[0] for k, v in parse_qs(url.query).items()})
        with lock:
            if url.path == '/activate':
                return self.page(form)
            status, answer = {
                '/oauth2/device': self.device, '/oauth2/token': self.token, '/oauth2/validate': self.validate,
                '/oauth2/revoke': self.revoke, '/helix/users': self.users,
            }.get(url.path, lambda f: refused(404, 'not found'))(form)
        self.send(status, 'application/json', json.dumps(answer))

    def device(self, form):
        if not form.get('client_id'):
            return refused(400, 'missing client id')
        code, user_code = secrets.token_hex(20), secrets.token_hex(4).upper()
        devices[code] = {'user_code': user_code, 'expires': time.time() + 1800, 'login': None}
        return 200, {'device_code': code, 'user_code': user_code, 'interval': 5, 'expires_in': 1800,
                     'verification_uri': 'http://127.0.0.1:%d/activate?user_code=%s' % (opts.port, user_code)}

    def token(self, form):
        if form.get('grant_type') == 'refresh_token':
            login = refreshes.pop(form.get('refresh_token', ''), None)
            return issue(login) if login else refused(400, 'Invalid refresh token')
        d = devices.get(form.get('device_code', ''))
        if not d or d['expires'] < time.time():
            return refused(400, 'invalid device code')
        if not d['login']:
            return refused(400, 'authorization_pending')
        del devices[form['device_code']]
        return issue(d['login'])

    def validate(self, form):
        login = live(self.headers.get('Authorization'), 'OAuth')
        if not login:
            return refused(401, 'invalid access token')
        return 200, {'client_id': '', 'login': login, 'user_id': users[login]['id'], 'scopes': ['user:read:chat']}

    def revoke(self, form):
        return (200, {}) if tokens.pop(form.get('token', ''), None) else refused(400, 'Invalid token')

    def users(self, form):
        login = live(self.headers.get('Authorization'), 'Bearer')
        return (200, {'data': [users[login]]}) if login else refused(401, 'Invalid OAuth token')

    def page(self, form):
        code, typed = form.get('user_code', '').upper(), form.get('login', '').strip()
        login = typed.lower()
        d = next((d for d in devices.values() if d['user_code'] == code and d['expires'] > time.time()), None)
        if self.command == 'POST' and d and login:
            d['login'] = login
            users.setdefault(login, {'id': str(10000 + len(users)), 'login': login, 'display_name': typed})
            return self.send(200, 'text/html', '<p>Approved: %s is signed in. Go back to the launcher.</p>' % html.escape(login))
        self.send(400 if self.command == 'POST' else 200, 'text/html',
                  '<form method="post">%s<p>Code <input name="user_code" value="%s"></p>'
                  '<p>Twitch login <input name="login"></p><button>Approve</button></form>'
                  % ('<p>Unknown or expired code, or no login.</p>' if self.command == 'POST' else '', html.escape(code)))

    def send(self, status, kind, text):
        data = text.encode()
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


ThreadingHTTPServer(('127.0.0.1', opts.port), Twitch).serve_forever()
