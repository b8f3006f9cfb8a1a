#!/usr/bin/env python3
"""Stand-in for the maker's crash-report service, for runs on this machine.

Usage: server.py PORT [OUTPUT_FOLDER]   (the folder defaults to ./crash-reports)

Binds 127.0.0.1:PORT and takes the two uploads the programs make:
  POST /api/reports/uploadMiniDump.php   multipart/form-data from CrashUploader: fields os, mfr,
      model, time, user, key, desc, the gzip part named file and an optional crashkeys.dat part
  POST /api/papaya/uploadCSException.php form-urlencoded exception report from Puffin
Each report is stored in a folder of its own under the output folder: fields.json, and for a
minidump the dump decompressed (mini.dmp) and crashkeys.dat when sent. One line is printed per
report, and the answer is 200.
"""
import email.parser
import email.policy
import gzip
import itertools
import json
import os
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

OUTPUT = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else "crash-reports")
COUNTER = itertools.count(1)


def store(kind, fields, files):
    folder = os.path.join(OUTPUT, "%04d-%s" % (next(COUNTER), kind))
    os.makedirs(folder)
    with open(os.path.join(folder, "fields.json"), "w") as f:
        json.dump(fields, f, indent=2)
    for name, data in files.items():
        with open(os.path.join(folder, name), "wb") as f:
            f.write(data)
    return folder


def parse_multipart(content_type, body):
    message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
        b"Content-Type: " + content_type.encode() + b"\r\n\r\n" + body)
    fields, files = {}, {}
    for part in message.iter_parts():
        name = part.get_param("name", header="content-disposition")
        filename = part.get_param("filename", header="content-disposition")
        data = part.get_payload(decode=True) or b""
        if filename:
            files[filename] = data
        else:
            fields[name] = data.decode("utf-8")
    return fields, files


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        path = urllib.parse.urlparse(self.path).path
        if path == "/api/reports/uploadMiniDump.php":
            fields, files = parse_multipart(self.headers.get("Content-Type", ""), body)
            if "mini.dmp.gz" not in files:
                return self.answer(400, b"missing file part")
            stored = {"mini.dmp": gzip.decompress(files["mini.dmp.gz"])}
            if "crashkeys.dat" in files:
                stored["crashkeys.dat"] = files["crashkeys.dat"]
            folder = store("minidump", fields, stored)
            print("minidump from user %s: %d bytes -> %s" % (fields.get("user"), len(stored["mini.dmp"]), folder), flush=True)
        elif path == "/api/papaya/uploadCSException.php":
            fields = dict(urllib.parse.parse_qsl(body.decode("ascii"), keep_blank_values=True))
            folder = store("exception", fields, {})
            print("exception from user %s: %s -> %s" % (fields.get("user"), fields.get("message"), folder), flush=True)
        else:
            return self.answer(404, b"not found")
        self.answer(200, b"OK")

    def answer(self, code, text):
        self.send_response(code)
        self.send_header("Content-Length", str(len(text)))
        self.end_headers()
        self.wfile.write(text)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
