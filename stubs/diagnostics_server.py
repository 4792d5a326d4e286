#!/usr/bin/env python3
# Stand-in for the update diagnostics server, which is not available here.
# Usage: diagnostics_server.py PORT [OUTPUT_FILE]
# Listens on 127.0.0.1:PORT for POSTs to /v1/desktop/update-diagnostics/report. Each report
# whose body is a JSON object with a permit and a stage is written as one line (to OUTPUT_FILE,
# else to stdout) and answered 202. Another path gets 404, any other body 400.
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

REPORT_PATH = "/v1/desktop/update-diagnostics/report"


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != REPORT_PATH:
            return self.answer(404)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            report = json.loads(body)
            valid = isinstance(report, dict) and report.get("permit") and report.get("stage")
        except ValueError:
            valid = False
        if not valid:
            return self.answer(400)
        line = json.dumps(report) + "\n"
        if len(sys.argv) > 2:
            with open(sys.argv[2], "a") as output:
                output.write(line)
        else:
            sys.stdout.write(line)
            sys.stdout.flush()
        self.answer(202)

    def answer(self, status):
        self.send_response(status)
        self.send_header("Content-Length", "0")
        self.end_headers()


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
