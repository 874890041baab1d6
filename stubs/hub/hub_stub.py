#!/usr/bin/env python3
"""Stand-in for the Hub HTTP API (POST https://HOST/api/Values/) that NordeRia's DataStore and
TorleVex's Hub client send their T-SQL to. It runs each statement on a SQLite database holding the
tables of schema.sql and answers as the clients read it.

Request body: a JSON string whose text is {"Method": "select"|"insert"|"update", "SQL": ..., "SqlParams": [...]};
SqlParams are bound in order to @p0, @p1, ...
Answer: select -> JSON array of flat objects, every value a string (flags "true"/"false", NULL null);
insert -> the new row's id; update (also used for DELETE) -> rows affected. The text is HTML-encoded,
as the clients HTML-decode it. A statement that fails gives HTTP 500 with the error text.

Usage: hub_stub.py [--port N] [--db FILE] [--seed FILE ...]
  --port  default $HUB_STUB_PORT or 8443 (binds 127.0.0.1)
  --db    SQLite file to keep (default: in memory)
  --seed  SQL run after the schema when the database is new, e.g. seed.sql beside this file
Certificate and key: $STUB_CERT_DIR/cert.pem and key.pem (default /tmp/capture-stubs).
"""
import argparse
import html
import json
import os
import re
import sqlite3
import ssl
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))

NOLOCK = re.compile(r"\s+WITH\s*\(\s*NOLOCK\s*\)", re.I)
TOP = re.compile(r"^(\s*SELECT\s+)TOP\s*\(?\s*(\d+)\s*\)?\s+", re.I)
DATEDIFF_DAY = re.compile(r"DATEDIFF\s*\(\s*day\s*,\s*([^,()]+?)\s*,\s*GETDATE\(\)\s*\)", re.I)
GETDATE = re.compile(r"GETDATE\(\)", re.I)
# DateTime.ToString() in the invariant or en-US culture: month first.
DATE_LITERAL = re.compile(r"'(\d{1,2})/(\d{1,2})/(\d{4}) (\d{1,2}):(\d{2}):(\d{2})(?: ?([AP]M))?'", re.I)


def iso_date(m):
    month, day, year, hour, minute, second, ampm = m.groups()
    hour = int(hour)
    if ampm:
        hour = hour % 12 + (12 if ampm.upper() == "PM" else 0)
    return "'%s-%02d-%02d %02d:%s:%s'" % (year, int(month), int(day), hour, minute, second)


def to_sqlite(sql):
    """Rewrites the T-SQL the clients send into SQLite's dialect."""
    sql = NOLOCK.sub("", sql)
    sql = DATEDIFF_DAY.sub(r"CAST(julianday(date('now', 'localtime')) - julianday(date(\1)) AS INTEGER)", sql)
    sql = GETDATE.sub("datetime('now', 'localtime')", sql)
    sql = DATE_LITERAL.sub(iso_date, sql)
    top = TOP.match(sql)
    if top:
        sql = top.group(1) + sql[top.end():].rstrip().rstrip(";") + " LIMIT " + top.group(2)
    return sql


class Hub:
    def __init__(self, path, seeds):
        new = path == ":memory:" or not os.path.exists(path)
        self.db = sqlite3.connect(path, check_same_thread=False, isolation_level=None)
        self.lock = threading.Lock()
        for script in [os.path.join(HERE, "schema.sql")] + seeds if new else []:
            with open(script) as f:
                self.db.executescript(f.read())
        # Flag columns are the BIT columns of every table.
        self.flags = {row[1].lower()
                      for (table,) in self.db.execute("SELECT name FROM sqlite_master WHERE type='table'")
                      for row in self.db.execute("PRAGMA table_info(%s)" % table)
                      if row[2].upper() == "BIT"}

    def run(self, method, sql, params):
        bound = {"p%d" % i: v for i, v in enumerate(params or [])}
        with self.lock:
            cur = self.db.execute(to_sqlite(sql), bound)
            if method == "insert":
                return cur.lastrowid
            if method == "select":
                if cur.description is None:
                    return []
                names = [d[0] for d in cur.description]
                return [{n: self.text(n, v) for n, v in zip(names, row)} for row in cur.fetchall()]
            return cur.rowcount

    def text(self, name, value):
        if value is None:
            return None
        if name.lower() in self.flags:
            return "true" if value not in (0, "0", "false", "False") else "false"
        return str(value)


class Handler(BaseHTTPRequestHandler):
    hub = None
    # Keeps the connection open between requests, as the clients share one HTTP client.
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        if self.path.rstrip("/").lower() != "/api/values":
            return self.answer(404, "Not found")
        try:
            body = json.loads(self.body() or b'""')
            if isinstance(body, str):
                body = json.loads(body or "{}")
        except ValueError as e:
            return self.answer(400, "Bad body: %s" % e)
        try:
            result = self.hub.run((body.get("Method") or "").lower(), body.get("SQL") or "", body.get("SqlParams"))
        except sqlite3.Error as e:
            return self.answer(500, "%s: %s" % (type(e).__name__, e))
        self.answer(200, html.escape(json.dumps(result), quote=False))

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", 0)))
        data = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0], 16)
            data += self.rfile.read(size)
            self.rfile.readline()
            if size == 0:
                return data

    def answer(self, status, text):
        data = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    p = argparse.ArgumentParser(description="Hub API stand-in")
    p.add_argument("--port", type=int, default=int(os.environ.get("HUB_STUB_PORT", "8443")))
    p.add_argument("--db", default=":memory:")
    p.add_argument("--seed", action="append", default=[])
    args = p.parse_args()
    Handler.hub = Hub(args.db, args.seed)
    certs = os.environ.get("STUB_CERT_DIR", "/tmp/capture-stubs")
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(certs, "cert.pem"), os.path.join(certs, "key.pem"))
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("Hub stand-in on https://127.0.0.1:%d/api/Values/" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
