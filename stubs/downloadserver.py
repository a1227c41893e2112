#!/usr/bin/env python3
"""Stand-in for the server that the URL Rewrite package is downloaded from, which these machines
cannot reach. It serves the files under FOLDER on 127.0.0.1:PORT, to plain GETs and to proxied
ones (GET http://host/path), so that the program reaches it through http_proxy.
Usage: downloadserver.py PORT FOLDER"""
import functools, http.server, sys, urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)


http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])),
                                functools.partial(Handler, directory=sys.argv[2])).serve_forever()
