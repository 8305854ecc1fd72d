#!/usr/bin/env python3
"""Stand-in for the launcher's download server. Publishes a folder of game files as /latest.json
and its parts as /blobs/<sha256> (and, when given, the launcher as /WHOfficeLauncher.exe), and
serves them on 127.0.0.1, answering "Range: bytes=a-b" with 206.
Usage: server.py PORT FOLDER VERSION [--launcher EXE] [--part-size BYTES]"""
import argparse, hashlib, json, os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def sha(data):
    return hashlib.sha256(data).hexdigest()


def publish(folder, version, launcher=None, part_size=4 << 20):
    """Returns the site: each URL path the launcher asks for, with its bytes."""
    site, files = {}, []
    for top, dirs, names in os.walk(folder):
        dirs.sort()
        for name in sorted(names):
            with open(os.path.join(top, name), 'rb') as f: data = f.read()
            parts = [data[i:i + part_size] for i in range(0, len(data), part_size)]
            site.update(('/blobs/' + sha(p), p) for p in parts)
            rel = os.path.relpath(os.path.join(top, name), folder).replace(os.sep, '/')
            files.append({'path': rel, 'size': len(data), 'sha256': sha(data), 'parts': [sha(p) for p in parts]})
    latest = {'version': version, 'exe': 'WHOffice.exe', 'files': files}
    if launcher:
        with open(launcher, 'rb') as f: site['/WHOfficeLauncher.exe'] = f.read()
        latest['launcherSha256'] = sha(site['/WHOfficeLauncher.exe'])
    site['/latest.json'] = json.dumps(latest).encode()
    return site


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        body = self.server.site.get(self.path.split('?')[0])
        if body is None: return self.send_error(404)
        first, last = 0, len(body) - 1
        if self.headers.get('Range', '').startswith('bytes='):
            first, last = (int(n) for n in self.headers['Range'][6:].split('-'))
            last = min(last, len(body) - 1)
            self.send_response(206)
            self.send_header('Content-Range', 'bytes %d-%d/%d' % (first, last, len(body)))
        else:
            self.send_response(200)
        self.send_header('Content-Length', str(last - first + 1))
        self.end_headers()
        self.wfile.write(body[first:last + 1])


def serve(site, port, handler=Handler):
    """A server on 127.0.0.1; publishing a new version while it runs is setting its site."""
    httpd = ThreadingHTTPServer(('127.0.0.1', port), handler)
    httpd.site = site
    return httpd


if __name__ == '__main__':
    a = argparse.ArgumentParser()
    a.add_argument('port', type=int); a.add_argument('folder'); a.add_argument('version')
    a.add_argument('--launcher'); a.add_argument('--part-size', type=int, default=4 << 20)
    a = a.parse_args()
    serve(publish(a.folder, a.version, a.launcher, a.part_size), a.port).serve_forever()
