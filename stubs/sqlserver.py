#!/usr/bin/env python3
"""Stand-in for SQL Server, for the tests and the example: python3 stubs/sqlserver.py --port PORT --data DIR

Listens on 127.0.0.1 and speaks the TDS 7.4 that Mono's SqlClient speaks, without encryption.
Each database that a login names is the SQLite file DIR/<name>.db, made on first use. Statements
run on SQLite as they are, translating only what SQLite lacks: N'...' literals, object_id,
OBJECTPROPERTY(id, N'IsTrigger'), sysobjects, CREATE/DROP FUNCTION and TRIGGER (recorded with
their text in sysobjects, not run; a trigger's table must exist), IF (EXISTS(select ...))
begin ... end, and ORDER BY the name of an output column. Python 3 standard library only.
"""
import argparse
import os
import re
import socketserver
import sqlite3
import struct

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
TYPES = {"int": b"\x26\x04", "bigint": b"\x26\x08", "float": b"\x6d\x08", "nvarchar": b"\xe7\xff\xff" + COLLATION}
FORMATS = {"int": "<Bi", "bigint": "<Bq", "float": "<Bd"}
DONE_MORE, DONE_ERROR, DONE_COUNT = 0x01, 0x02, 0x10
ALREADY_EXISTS = "There is already an object named '{}' in the database."
# SQLite's message -> SQL Server's number and text
ERRORS = [(r"no such table: (?:\w+\.)?(\S+)", 208, "Invalid object name '{}'."),
          (r"no such column: (?:\w+\.)?(\S+)", 207, "Invalid column name '{}'."),
          (r"(?:table|view) (\S+) already exists", 2714, ALREADY_EXISTS)]

CREATE = re.compile(r"(?is)\s*create\s+(function|trigger)\s+(\w+)(?:\s+on\s+(\w+))?")
DROP = re.compile(r"(?is)\s*drop\s+(function|trigger)\s+(\w+)\s*$")
IF_EXISTS = re.compile(r"(?is)\s*if\s*\(\s*exists\s*\((.*)\)\s*\)\s*begin\b(.*)\bend\s*;?\s*$")
ORDER_BY = re.compile(r"(?is)\s*select\s+(.*?)\s+from\s.*\border\s+by\s+(.*?)\s*$")
SYSOBJECTS = ("CREATE TEMP VIEW sysobjects AS SELECT rowid AS id, name, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS type"
              " FROM main.sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%' AND name <> 'tsql_objects'"
              " UNION ALL SELECT -id, name, type FROM main.tsql_objects")


class SqlError(Exception):
    def __init__(self, number, text):
        super().__init__(text)
        self.number = number


def b_varchar(text):
    data = text.encode("utf-16-le")
    return bytes([len(data) // 2]) + data


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(kind, status, count):
    return struct.pack("<BHHQ", kind, status, 0, count)


def error(number, text):
    data = text.encode("utf-16-le")
    body = struct.pack("<iBBH", number, 1, 16, len(data) // 2) + data
    return token(0xAA, body + b_varchar("sqlserver.py") + b_varchar("") + struct.pack("<i", 1))


def column_type(values):
    kinds = {type(v) for v in values} - {type(None)}
    if not kinds or kinds - {int, float}:
        return "nvarchar"
    if float in kinds:
        return "float"
    return "int" if all(-2 ** 31 <= v < 2 ** 31 for v in values if v is not None) else "bigint"


def value(kind, v):
    if kind != "nvarchar":
        return b"\0" if v is None else struct.pack(FORMATS[kind], struct.calcsize(FORMATS[kind]) - 1, v)
    if v is None:
        return b"\xff" * 8
    data = str(v).encode("utf-16-le")
    return struct.pack("<Q", len(data)) + (struct.pack("<I", len(data)) + data if data else b"") + b"\0\0\0\0"


def result_set(description, rows):
    kinds = [column_type(column) for column in zip(*rows)] if rows else ["nvarchar"] * len(description)
    out = b"\x81" + struct.pack("<H", len(description))
    for (name, *_), kind in zip(description, kinds):
        # An expression without an alias has no name, as in SQL Server.
        out += struct.pack("<IH", 0, 1) + TYPES[kind] + b_varchar(name if re.fullmatch(r"(?!\d)\w+", name) else "")
    for row in rows:
        out += b"\xd1" + b"".join(value(kind, v) for kind, v in zip(kinds, row))
    return out


def order_by_output_columns(sql):
    """ORDER BY a bare name that is an output column sorts by that column's position."""
    m = ORDER_BY.match(sql)
    if not m:
        return sql
    names = [re.split(r"[\s.]", item.strip())[-1].lower() for item in re.split(r",(?![^()]*\))", m[1])]

    def term(text):
        t = re.fullmatch(r"\s*(\w+)(\s+(?:asc|desc))?\s*", text, re.I)
        return str(names.index(t[1].lower()) + 1) + (t[2] or "") if t and t[1].lower() in names else text
    return sql[:m.start(2)] + ",".join(map(term, m[2].split(","))) + sql[m.end(2):]


def translate(sql):
    sql = re.sub(r"(?<![\w'])[Nn]'", "'", sql)
    sql = re.sub(r"(?i)\bobject_id\(([^()]*)\)", r"(SELECT id FROM sysobjects WHERE name=\1 COLLATE NOCASE)", sql)
    sql = re.sub(r"(?i)\bOBJECTPROPERTY\(([^(),]*),\s*'IsTrigger'\)", r"(\1 IN (SELECT id FROM sysobjects WHERE type='TR'))", sql)
    return order_by_output_columns(sql)


class Session:
    def __init__(self, path):
        self.db = sqlite3.connect(path, isolation_level=None, timeout=30)
        self.db.execute("CREATE TABLE IF NOT EXISTS tsql_objects(id INTEGER PRIMARY KEY, name TEXT, type TEXT, text TEXT)")
        self.db.execute(SYSOBJECTS)

    def run(self, sql, params, parts):
        """Runs a batch, adding (tokens, DONE status, row count) for each statement to parts."""
        m = CREATE.match(sql)
        if m:
            if self.db.execute("SELECT 1 FROM sysobjects WHERE name=? COLLATE NOCASE", (m[2],)).fetchone():
                raise SqlError(2714, ALREADY_EXISTS.format(m[2]))
            if m[3] and not self.db.execute("SELECT 1 FROM sysobjects WHERE name=? COLLATE NOCASE AND type='U'", (m[3],)).fetchone():
                raise SqlError(8197, "The object '%s' does not exist or is invalid for this operation." % m[3])
            kind = "TR" if m[1].lower() == "trigger" else "IF" if re.search(r"(?i)\breturns\s+table\b", sql) else "FN"
            self.db.execute("INSERT INTO tsql_objects(name, type, text) VALUES (?, ?, ?)", (m[2], kind, sql))
            parts.append((b"", 0, 0))
            return
        m = IF_EXISTS.match(sql)
        if m:
            if self.db.execute(translate(m[1]), params).fetchone():
                self.run(m[2], params, parts)
            return
        for statement in re.findall(r"(?:'(?:[^']|'')*'|[^';])+", sql):
            if not statement.strip():
                continue
            m = DROP.match(statement)
            if m:
                kind = m[1].lower()
                if not self.db.execute("DELETE FROM tsql_objects WHERE name=? COLLATE NOCASE AND (type='TR')=?",
                                       (m[2], kind == "trigger")).rowcount:
                    raise SqlError(3701, "Cannot drop the %s '%s', because it does not exist or you do not have permission." % (kind, m[2]))
                parts.append((b"", 0, 0))
                continue
            cursor = self.db.execute(translate(statement), params)
            if cursor.description:
                rows = cursor.fetchall()
                parts.append((result_set(cursor.description, rows), DONE_COUNT, len(rows)))
            else:
                parts.append((b"", DONE_COUNT if cursor.rowcount >= 0 else 0, max(cursor.rowcount, 0)))

    def execute(self, sql, params, rpc):
        parts = []
        try:
            self.run(sql, params, parts)
        except SqlError as e:
            parts.append((error(e.number, str(e)), DONE_ERROR, 0))
        except sqlite3.Error as e:
            number, text = 50000, str(e)
            for pattern, code, template in ERRORS:
                found = re.search(pattern, text)
                if found:
                    number, text = code, template.format(found[1])
                    break
            parts.append((error(number, text), DONE_ERROR, 0))
        parts = parts or [(b"", 0, 0)]
        out = b""
        for i, (tokens, status, count) in enumerate(parts):
            more = DONE_MORE if rpc or i < len(parts) - 1 else 0
            out += tokens + done(0xFF if rpc else 0xFD, status | more, count)
        if rpc:
            out += b"\x79" + struct.pack("<i", 0) + done(0xFE, 0, 0)
        return out


def prelogin():
    # version 15.0.2000, encryption not supported, instance matched, no MARS
    options = [(0, bytes([15, 0, 0x07, 0xD0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (4, b"\x00")]
    head, body = b"", b""
    for option, data in options:
        head += struct.pack(">BHH", option, len(options) * 5 + 1 + len(body), len(data))
        body += data
    return head + b"\xff" + body


def rpc_call(data):
    """The statement and the parameters of an sp_executesql call."""
    pos = struct.unpack_from("<I", data)[0]
    length = struct.unpack_from("<H", data, pos)[0]
    pos += 2 + (2 if length == 0xFFFF else 2 * length) + 2
    values = []
    while pos < len(data):
        length = data[pos]
        name = data[pos + 1:pos + 1 + 2 * length].decode("utf-16-le")
        pos += 1 + 2 * length + 1
        if data[pos] != 0xE7 or struct.unpack_from("<H", data, pos + 1)[0] == 0xFFFF:
            raise SqlError(50000, "The stand-in takes nvarchar parameters only.")
        length = struct.unpack_from("<H", data, pos + 8)[0]
        pos += 10
        values.append((name, None if length == 0xFFFF else data[pos:pos + length].decode("utf-16-le")))
        pos += 0 if length == 0xFFFF else length
    return values[0][1], {name.lstrip("@"): v for name, v in values[2:]}


class Handler(socketserver.StreamRequestHandler):
    def send(self, data):
        chunks = [data[i:i + 4088] for i in range(0, len(data), 4088)] or [b""]
        for number, chunk in enumerate(chunks):
            last = number == len(chunks) - 1
            self.wfile.write(struct.pack(">BBHHBB", 4, 1 if last else 0, len(chunk) + 8, 0, (number + 1) % 256, 0) + chunk)
        self.wfile.flush()

    def receive(self):
        data = b""
        while True:
            head = self.rfile.read(8)
            if len(head) < 8:
                return None, None
            data += self.rfile.read(struct.unpack(">H", head[2:4])[0] - 8)
            if head[1] & 1:
                return head[0], data

    def handle(self):
        session = None
        while True:
            kind, data = self.receive()
            if kind is None:
                return
            if kind == 0x12:
                self.send(prelogin())
            elif kind == 0x10:
                offset, length = struct.unpack_from("<HH", data, 68)
                database = data[offset:offset + 2 * length].decode("utf-16-le") or "master"
                session = Session(os.path.join(self.server.data, database + ".db"))
                self.send(token(0xAD, b"\x01\x74\x00\x00\x04" + b_varchar("Microsoft SQL Server") + bytes([15, 0, 7, 0xD0]))
                          + token(0xE3, b"\x01" + b_varchar(database) + b_varchar("master"))
                          + token(0xE3, b"\x07\x05" + COLLATION + b"\x00")
                          + done(0xFD, 0, 0))
            elif kind == 0x01:
                self.send(session.execute(data[struct.unpack_from("<I", data)[0]:].decode("utf-16-le"), {}, False))
            elif kind == 0x03:
                try:
                    sql, params = rpc_call(data)
                    self.send(session.execute(sql, params, True))
                except SqlError as e:
                    self.send(error(e.number, str(e)) + done(0xFE, DONE_ERROR, 0))
            elif kind == 0x06:
                self.send(done(0xFD, 0x20, 0))


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--data", required=True)
    args = parser.parse_args()
    os.makedirs(args.data, exist_ok=True)
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    server = socketserver.ThreadingTCPServer(("127.0.0.1", args.port), Handler)
    server.data = args.data
    server.serve_forever()
