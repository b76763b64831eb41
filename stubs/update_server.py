#!/usr/bin/env python3
# Stand-in for the vendor's update server, which cannot be reached here: serves a folder
# (updates/<package>/<version>/updates.ini and the .7z) over HTTP on 127.0.0.1 and prints its port.
# It also answers absolute URLs sent to it as a proxy, so http_proxy=http://127.0.0.1:<port>
# brings the program's fixed update host to this machine.
# Usage: update_server.py <folder> [port]
import functools, http.server, sys, urllib.parse

class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)

server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0),
                                         functools.partial(Handler, directory=sys.argv[1]))
print(server.server_port, flush=True)
server.serve_forever()
