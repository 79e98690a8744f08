#!/usr/bin/env python3
"""Stand-in for the sales service's REST endpoint (GET /rest/salesGet), for running and
testing the program on this machine. Serves the unsynced sales notes of a JSON file,
each note once; then answers the service's "nothing to sync" reply.
Usage: sales_service.py PORT NOTES.json"""
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

NOTHING = {"status": "OK", "response": "No se encontraron notas de ventas sin sincronizar"}

with open(sys.argv[2], encoding="utf-8") as f:
    unsynced = json.load(f)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        global unsynced
        if self.path != "/rest/salesGet":
            self.send_error(404)
            return
        body = json.dumps({"status": "OK", "response": unsynced} if unsynced else NOTHING)
        unsynced = []
        data = body.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


server = HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
print("listening", flush=True)
server.serve_forever()
