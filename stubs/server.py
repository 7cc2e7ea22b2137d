#!/usr/bin/env python3
"""Stand-in for the launcher's two HTTPS hosts, game-portal.example and game-site.example.

Listens on port 443 for both names with a self-signed certificate and logs each request:
- updates/launcher.json: launcher.json beside this file; when LAUNCHER_EXE is set, a self-update
  entry for that build (version LAUNCHER_VERSION, its size and SHA-256) is added.
- updates/manifest.json: built on each request from the served game folder (GAME_FILES), with
  each file's path, size and SHA-256, the version GAME_VERSION, and config.ini marked downloadOnce.
- updates/files/<path>: the file from that folder; updates/VelnoLin.exe: the LAUNCHER_EXE build.
- anything else: the game site's news page, news.html beside this file.
Usage: server.py CERT KEY
"""
import hashlib, http.server, json, os, ssl, sys, urllib.parse

HERE = os.path.dirname(os.path.abspath(__file__))
GAME_FILES = os.environ.get('GAME_FILES', os.path.join(HERE, 'game'))


def sha256(path):
    with open(path, 'rb') as f:
        return hashlib.sha256(f.read()).hexdigest()


def manifest():
    files = []
    for folder, _, names in os.walk(GAME_FILES):
        for name in sorted(names):
            full = os.path.join(folder, name)
            rel = os.path.relpath(full, GAME_FILES).replace(os.sep, '/')
            entry = {'path': rel, 'size': os.path.getsize(full), 'sha256': sha256(full)}
            if name == 'config.ini':
                entry['downloadOnce'] = True
            files.append(entry)
    return {'version': os.environ.get('GAME_VERSION', '1.0.0'), 'files': files}


def launcher_json():
    with open(os.path.join(HERE, 'launcher.json')) as f:
        config = json.load(f)
    exe = os.environ.get('LAUNCHER_EXE')
    if exe:
        config['launcher'] = {'version': os.environ.get('LAUNCHER_VERSION', '1.0.1'),
                              'url': 'https://game-portal.example/updates/VelnoLin.exe',
                              'size': os.path.getsize(exe), 'sha256': sha256(exe)}
    return config


class Handler(http.server.BaseHTTPRequestHandler):
    def send(self, body, kind):
        self.send_response(200)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def send_file(self, path):
        if not os.path.isfile(path):
            return self.send_error(404)
        with open(path, 'rb') as f:
            self.send(f.read(), 'application/octet-stream')

    def do_GET(self):
        path = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)
        if path == '/updates/launcher.json':
            self.send(json.dumps(launcher_json()).encode(), 'application/json')
        elif path == '/updates/manifest.json':
            self.send(json.dumps(manifest()).encode(), 'application/json')
        elif path.startswith('/updates/files/'):
            rel = path[len('/updates/files/'):]
            full = os.path.realpath(os.path.join(GAME_FILES, rel))
            if not full.startswith(os.path.realpath(GAME_FILES) + os.sep):
                return self.send_error(404)
            self.send_file(full)
        elif path == '/updates/VelnoLin.exe' and os.environ.get('LAUNCHER_EXE'):
            self.send_file(os.environ['LAUNCHER_EXE'])
        else:
            with open(os.path.join(HERE, 'news.html'), 'rb') as f:
                self.send(f.read(), 'text/html; charset=utf-8')

    def log_message(self, fmt, *args):
        sys.stderr.write('%s %s %s\n' % (self.headers.get('Host', '-') if self.headers else '-',
                                         self.log_date_time_string(), fmt % args))
        sys.stderr.flush()


if __name__ == '__main__':
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    server = http.server.ThreadingHTTPServer(('127.0.0.1', 443), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
