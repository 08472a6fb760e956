#!/usr/bin/env python3
"""Stand-in for the school's web server and for the OSS bucket server, on 127.0.0.1.
GET serves stubs/page/ and the files stored in the data folder, those under download/ as
attachments; PUT stores the request's body in the data folder under its path.
Usage: python3 stubs/server.py PORT DATA_FOLDER"""
import mimetypes
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

PAGE = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'page')
DATA = os.path.abspath(sys.argv[2])


class Handler(BaseHTTPRequestHandler):
    def local(self, root):
        return os.path.join(root, unquote(urlsplit(self.path).path).lstrip('/') or 'index.html')

    def do_GET(self):
        for path in (self.local(PAGE), self.local(DATA)):
            if os.path.isfile(path):
                with open(path, 'rb') as f:
                    body = f.read()
                self.send_response(200)
                self.send_header('Content-Type', mimetypes.guess_type(path)[0] or 'application/octet-stream')
                if self.path.startswith('/download/'):
                    self.send_header('Content-Disposition', 'attachment; filename="%s"' % os.path.basename(path))
                self.send_header('Content-Length', str(len(body)))
                self.end_headers()
                self.wfile.write(body)
                return
        self.send_error(404)

    def do_PUT(self):
        path = self.local(DATA)
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, 'wb') as f:
            f.write(self.rfile.read(int(self.headers['Content-Length'])))
        self.send_response(200)
        self.send_header('Content-Length', '0')
        self.end_headers()


ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
