"""Stand-in for the trial service https://licensing-service.example, which can't be reached here.

Usage: /usr/bin/python3 stubs/trialservice.py LOG-FILE
A licence check: listens on 127.0.0.1:443 and refuses every request with 403, appending each
request's method, path and body to LOG-FILE. Needs stubs/setup.sh to have run (certificate, hosts).
"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from standin_tls import context


class Refuse(BaseHTTPRequestHandler):
    def refuse(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        with open(sys.argv[1], "ab") as log:
            log.write(b"%s %s %s\n" % (self.command.encode(), self.path.encode(), body))
        self.send_response(403)
        self.send_header("Content-Length", "0")
        self.end_headers()

    do_GET = do_POST = do_PUT = do_DELETE = refuse


server = HTTPServer(("127.0.0.1", 443), Refuse)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("listening", flush=True)
server.serve_forever()
