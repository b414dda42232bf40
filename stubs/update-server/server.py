#!/usr/bin/env python3
"""Stand-in for the update service at https://updates.example that SelfUpdate asks, which can't be
had here. Usage: server.py FOLDER [PORT]. It listens on 127.0.0.1 as an HTTP proxy (the launcher
is run with http_proxy=http://127.0.0.1:PORT), accepts CONNECT updates.example:443 and speaks TLS
there with a certificate for updates.example that it makes with openssl as FOLDER/../update-cert/
cert.pem (trust it with cert-sync --user). It answers /api/check-update?file=NAME with the real
SHA-256, size and URL of FOLDER/NAME, 404 for a file it doesn't hold, and serves /files/NAME.
It prints the port it listens on as its first line."""
import hashlib, http.server, json, os, ssl, subprocess, sys, urllib.parse

HOST = 'updates.example'
folder = os.path.abspath(sys.argv[1])
cert_dir = os.path.join(os.path.dirname(folder), 'update-cert')
os.makedirs(cert_dir, exist_ok=True)
cert, key = os.path.join(cert_dir, 'cert.pem'), os.path.join(cert_dir, 'key.pem')
subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '2', '-subj', '/CN=' + HOST,
                '-addext', 'subjectAltName=DNS:' + HOST, '-keyout', key, '-out', cert], check=True, capture_output=True)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(cert, key)


def published(name):
    path = os.path.join(folder, os.path.basename(name))
    return path if name and os.path.isfile(path) else None


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_CONNECT(self):
        if self.path != HOST + ':443':
            return self.send_error(403)
        self.send_response(200, 'Connection established')
        self.end_headers()
        self.close_connection = True
        Handler(tls.wrap_socket(self.connection, server_side=True), self.client_address, self.server)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path == '/api/check-update':
            path = published(urllib.parse.parse_qs(url.query).get('file', [''])[0])
            if path is None:
                return self.send_error(404)
            with open(path, 'rb') as f:
                data = f.read()
            body = json.dumps({'sha256': hashlib.sha256(data).hexdigest(), 'bytes': len(data),
                               'url': 'https://%s/files/%s' % (HOST, urllib.parse.quote(os.path.basename(path)))}).encode()
            return self.reply(body, 'application/json')
        path = published(urllib.parse.unquote(url.path[len('/files/'):])) if url.path.startswith('/files/') else None
        if path is None:
            return self.send_error(404)
        with open(path, 'rb') as f:
            self.reply(f.read(), 'application/octet-stream')

    def reply(self, body, kind):
        self.send_response(200)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
