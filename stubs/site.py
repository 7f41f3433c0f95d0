# Stand-in for the maker's web server, for runs and tests on this machine only.
# Serves the version document ({"multiclip": VERSION}) for any GET and appends every POSTed
# report to REPORTS, one JSON object a line. Every request is also noted in REPORTS.requests.
# Usage: python3 stubs/site.py PORT VERSION REPORTS      (binds 127.0.0.1)
import json, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, HTTPServer

port, version, reports = int(sys.argv[1]), sys.argv[2], sys.argv[3]


class Handler(BaseHTTPRequestHandler):
    def note(self):
        with open(reports + ".requests", "a") as f:
            f.write(self.command + " " + self.path + "\n")

    def reply(self, body, kind):
        data = body.encode()
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.note()
        self.reply(json.dumps({"multiclip": version}), "application/json")

    def do_POST(self):
        self.note()
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        fields = {k: v[0] for k, v in urllib.parse.parse_qs(body, keep_blank_values=True).items()}
        with open(reports, "a") as f:
            f.write(json.dumps(fields, ensure_ascii=False) + "\n")
        self.reply("ok", "text/plain")

    def log_message(self, *args):
        pass


HTTPServer(("127.0.0.1", port), Handler).serve_forever()
