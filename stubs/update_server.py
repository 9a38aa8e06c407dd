#!/usr/bin/env python3
"""Stand-in for the Melsatia update server: not the real server.

Serves a release folder laid out by make_release.py over HTTP on 127.0.0.1, and answers the
server's two requests from it: installfile.php gives InstallFiles.xml (InstallFiles.xml.gz when
compressed=true) and get-install-time-packs gives content.xml.

Usage: update_server.py RELEASE_DIR PORT
"""
import functools
import http.server
import os
import sys
import urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        parts = urllib.parse.urlsplit(path)
        query = urllib.parse.parse_qs(parts.query)
        name = parts.path.lstrip("/")
        if name == "installfile.php":
            name = "InstallFiles.xml.gz" if query.get("compressed") == ["true"] else "InstallFiles.xml"
        elif name == "get-install-time-packs":
            name = "content.xml"
        else:
            return super().translate_path(path)
        return os.path.join(self.directory, name)


def main():
    root, port = sys.argv[1], int(sys.argv[2])
    handler = functools.partial(Handler, directory=root)
    http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()


if __name__ == "__main__":
    main()
