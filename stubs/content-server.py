#!/usr/bin/env python3
"""Stand-in for the manga content server (files.example), which can't be had here.

Serves the files under stubs/content/ by URL path, for any host name, on 127.0.0.1:PORT:
    python3 stubs/content-server.py PORT
The app reaches it through the proxy setting http_proxy=http://127.0.0.1:PORT.
"""
import http.server
import os
import sys
import urllib.parse

ROOT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "content")


class Handler(http.server.SimpleHTTPRequestHandler):
    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=ROOT, **kwargs)

    def translate_path(self, path):
        # Through a proxy the request line holds the whole URL; only its path names the file.
        return super().translate_path(urllib.parse.urlsplit(path).path)


if __name__ == "__main__":
    http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
