"""Stand-in for the speed test's blob storage server, which can't be had here.

Usage: python3 stubs/storage.py PORT FOLDER
It listens on 127.0.0.1 (PORT 0 takes any free port) and prints that port as its first line.
The program reaches it as its HTTP proxy, so the request line carries the full URL: only the
URL's path is used, and the file at that path under FOLDER is served (404 when missing).
"""
import functools
import sys
import urllib.parse
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer


class Handler(SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), functools.partial(Handler, directory=sys.argv[2]))
print(server.server_address[1], flush=True)
server.serve_forever()
