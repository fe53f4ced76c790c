#!/usr/bin/env python3
"""Stand-in for GitHub (its API and its ZIP downloads), for trying Setup here: it serves one folder
as the port's repository on 127.0.0.1 and prints "serving on http://127.0.0.1:PORT" once it listens.
    github.py FOLDER PORT        (PORT 0 takes a free one)
GET /repos/<owner>/<name>/commits/main answers {"sha": ...}, a digest of the folder's file names and
contents, so a change to the folder is a new commit; GET /<owner>/<name>/zip/<that sha> answers a ZIP
of the folder with every entry under "<name>-<sha>/", as GitHub's are; anything else answers 404."""
import hashlib, http.server, io, json, os, sys, zipfile

folder = sys.argv[1]


def files():
    """(name in the repository, path) of every file, in a fixed order."""
    for top, dirs, names in os.walk(folder):
        dirs.sort()
        for n in sorted(names):
            path = os.path.join(top, n)
            yield os.path.relpath(path, folder).replace(os.sep, "/"), path


def commit():
    h = hashlib.sha1()
    for name, path in files():
        with open(path, "rb") as f:
            data = f.read()
        h.update(b"%s\0%d\0" % (name.encode(), len(data)) + data)
    return h.hexdigest()


def zipped(top):
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        z.writestr(top + "/", b"")
        for name, path in files():
            z.write(path, top + "/" + name)
    return buf.getvalue()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        parts, sha = self.path.strip("/").split("/"), commit()
        if len(parts) == 5 and parts[0] == "repos" and parts[3:] == ["commits", "main"]:
            self.answer(json.dumps({"sha": sha}).encode(), "application/json")
        elif len(parts) == 4 and parts[2] == "zip" and parts[3] == sha:
            self.answer(zipped(parts[1] + "-" + sha), "application/zip")
        else:
            self.send_error(404)

    def answer(self, body, kind):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


server = http.server.HTTPServer(("127.0.0.1", int(sys.argv[2])), Handler)
print("serving on http://127.0.0.1:%d" % server.server_port, flush=True)
server.serve_forever()
