#!/usr/bin/env python3
"""Stand-in for SQL Server, which can't be had on these machines.

A small TDS 7.4 server on 127.0.0.1 that keeps its tables in a SQLite file, so that the
servers' own System.Data.SqlClient code runs against it unchanged:

    python3 stubs/sqlserver.py PORT DBFILE [SQLFILE ...]

PORT 0 takes a free port. When DBFILE is new, each SQLFILE is run on it in order (the schema,
then any data). The first line printed is "listening on 127.0.0.1:PORT".

It answers PRELOGIN (no encryption), accepts any LOGIN7, runs SQL batches and sp_executesql
RPCs on SQLite with their parameters bound by name, and answers rows, row counts, or an ERROR
token that makes SqlClient throw SqlException. Each connection runs on its own thread. A
transaction (SqlTransaction's begin, commit and rollback) holds the database for its connection
until it ends, or until that connection closes, which rolls it back.
"""
import os
import socket
import sqlite3
import struct
import sys
import threading

SQLBATCH, RPC, ATTENTION, LOGIN7, PRELOGIN, REPLY, TRANSACTION = 1, 3, 6, 16, 18, 4, 14
BEGIN, COMMIT, ROLLBACK = 5, 7, 8  # transaction manager requests
DONE, DONEPROC, DONEINPROC = 0xFD, 0xFE, 0xFF
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20
INTN, FLTN, BITN = 0x26, 0x6D, 0x68
NVARCHAR, NCHAR, BIGVARCHAR, BIGCHAR, BIGVARBINARY, BIGBINARY = 0xE7, 0xEF, 0xA7, 0xAF, 0xA5, 0xAD
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
PACKET_SIZE = 4096
SHORT_MAX = 8000  # longer values travel as PLP chunks

db = None
db_lock = threading.RLock()
DESCRIPTOR = struct.pack("<Q", 1)  # the one transaction a connection can have open


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        if self.pos + n > len(self.data):
            raise ValueError("message ends early")
        b = self.data[self.pos:self.pos + n]
        self.pos += n
        return b

    def u8(self):
        return self.take(1)[0]

    def u16(self):
        return struct.unpack("<H", self.take(2))[0]

    def u32(self):
        return struct.unpack("<I", self.take(4))[0]

    def u64(self):
        return struct.unpack("<Q", self.take(8))[0]

    def bvarchar(self):
        return self.take(2 * self.u8()).decode("utf-16-le")

    def skip_all_headers(self):
        self.take(self.u32() - 4)

    def plp(self):
        if self.u64() == 0xFFFFFFFFFFFFFFFF:
            return None
        out = bytearray()
        while True:
            n = self.u32()
            if n == 0:
                return bytes(out)
            out += self.take(n)

    def value(self):
        """One parameter's TYPE_INFO and value, as SqlClient sends them."""
        t = self.u8()
        if t in (INTN, FLTN, BITN):
            self.u8()
            n = self.u8()
            if n == 0:
                return None
            b = self.take(n)
            if t == INTN:
                return int.from_bytes(b, "little", signed=True)
            if t == BITN:
                return int(b[0] != 0)
            return struct.unpack("<d" if n == 8 else "<f", b)[0]
        if t in (NVARCHAR, NCHAR, BIGVARCHAR, BIGCHAR, BIGVARBINARY, BIGBINARY):
            maxlen = self.u16()
            if t not in (BIGVARBINARY, BIGBINARY):
                self.take(5)
            if maxlen == 0xFFFF:
                b = self.plp()
            else:
                n = self.u16()
                b = None if n == 0xFFFF else self.take(n)
            if b is None:
                return None
            if t in (NVARCHAR, NCHAR):
                return b.decode("utf-16-le")
            if t in (BIGVARCHAR, BIGCHAR):
                return b.decode("latin-1")
            return bytes(b)
        raise ValueError("parameter type 0x%02X is not supported" % t)


def bvarchar(s):
    return bytes([len(s)]) + s.encode("utf-16-le")


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(kind, status, rows=0, cmd=0):
    return struct.pack("<BHHQ", kind, status, cmd, rows)


def error(message):
    body = struct.pack("<IBB", 50000, 1, 16) + struct.pack("<H", len(message)) + message.encode("utf-16-le")
    return token(0xAA, body + bvarchar("sqlite") + bvarchar("") + struct.pack("<I", 1))


def column_kind(values):
    kinds = {type(v) for v in values if v is not None}
    if len(kinds) == 1:
        return kinds.pop()
    return float if kinds == {int, float} else str


def cell(v, kind):
    if v is None:
        return None
    if kind is str:
        return str(v).encode("utf-16-le")
    return v if kind is bytes else kind(v)


def result_set(names, rows):
    """COLMETADATA and ROW tokens, each column typed from its values."""
    kinds = [column_kind([r[i] for r in rows]) for i in range(len(names))]
    cells = [[cell(v, k) for v, k in zip(r, kinds)] for r in rows]
    long_cols = {i for i, k in enumerate(kinds) if k in (str, bytes) and any(r[i] is not None and len(r[i]) > SHORT_MAX for r in cells)}

    meta = bytearray(b"\x81" + struct.pack("<H", len(names)))
    for i, (name, k) in enumerate(zip(names, kinds)):
        meta += struct.pack("<IH", 0, 1)
        maxlen = struct.pack("<H", 0xFFFF if i in long_cols else SHORT_MAX)
        if k is int:
            meta += bytes([INTN, 8])
        elif k is float:
            meta += bytes([FLTN, 8])
        elif k is bytes:
            meta += bytes([BIGVARBINARY]) + maxlen
        else:
            meta += bytes([NVARCHAR]) + maxlen + COLLATION
        meta += bvarchar(name or "")

    out = bytearray(meta)
    for r in cells:
        out += b"\xD1"
        for i, (v, k) in enumerate(zip(r, kinds)):
            if k is int:
                out += b"\x00" if v is None else b"\x08" + struct.pack("<q", v)
            elif k is float:
                out += b"\x00" if v is None else b"\x08" + struct.pack("<d", v)
            elif i in long_cols:
                out += struct.pack("<Q", 0xFFFFFFFFFFFFFFFF) if v is None else struct.pack("<QI", len(v), len(v)) + v + b"\x00\x00\x00\x00"
            else:
                out += b"\xFF\xFF" if v is None else struct.pack("<H", len(v)) + v
    return bytes(out)


def execute(sql, params, rpc):
    """Runs one statement; answers its rows or row count, or its error."""
    end = DONEINPROC if rpc else DONE
    try:
        with db_lock:
            cur = db.execute(sql, params)
            names = [d[0] for d in cur.description] if cur.description else None
            rows = cur.fetchall() if names else None
            count = len(rows) if names else max(cur.rowcount, 0)
        if names:
            out = result_set(names, rows) + done(end, DONE_COUNT | (DONE_MORE if rpc else 0), count, 0xC1)
        else:
            out = done(end, DONE_COUNT | (DONE_MORE if rpc else 0), count)
        status = 0
    except (sqlite3.Error, ValueError, OverflowError) as e:
        out, status = error(str(e)) + done(end, DONE_ERROR | (DONE_MORE if rpc else 0)), DONE_ERROR
    if rpc:
        out += b"\x79" + struct.pack("<i", 0) + done(DONEPROC, status)
    return out


def sql_batch(msg):
    r = Reader(msg)
    r.skip_all_headers()
    return execute(msg[r.pos:].decode("utf-16-le"), {}, False)


def rpc(msg):
    r = Reader(msg)
    r.skip_all_headers()
    n = r.u16()
    proc = r.u16() if n == 0xFFFF else r.take(2 * n).decode("utf-16-le")
    r.u16()
    params = []
    while r.pos < len(msg):
        name = r.bvarchar()
        r.u8()
        params.append((name, r.value()))
    if proc not in (10, "sp_executesql") or not params:
        return error("only sp_executesql is served") + done(DONEPROC, DONE_ERROR)
    return execute(params[0][1], {name[1:]: v for name, v in params[2:]}, True)


def transaction(msg, open_transactions):
    """Begins, commits or rolls back the connection's transaction; begin waits for the database."""
    r = Reader(msg)
    r.skip_all_headers()
    request = r.u16()
    if request == BEGIN and not open_transactions:
        db_lock.acquire()
        db.execute("BEGIN")
        open_transactions.append(DESCRIPTOR)
        return token(0xE3, bytes([8, 8]) + DESCRIPTOR + b"\x00") + done(DONE, 0)
    if request in (COMMIT, ROLLBACK) and open_transactions:
        end_transaction(open_transactions, "COMMIT" if request == COMMIT else "ROLLBACK")
        return token(0xE3, bytes([9 if request == COMMIT else 10, 0, 8]) + DESCRIPTOR) + done(DONE, 0)
    return error("transaction request %d is not served here" % request) + done(DONE, DONE_ERROR)


def end_transaction(open_transactions, sql):
    db.execute(sql)
    open_transactions.pop()
    db_lock.release()


def prelogin():
    options = [(0, bytes([15, 0, 0x07, 0xD0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (3, b""), (4, b"\x00")]
    head, body = bytearray(), bytearray()
    start = 5 * len(options) + 1
    for kind, data in options:
        head += struct.pack(">BHH", kind, start + len(body), len(data))
        body += data
    return bytes(head + b"\xFF" + body)


def login(msg):
    offset, chars = struct.unpack_from("<HH", msg, 68)
    database = msg[offset:offset + 2 * chars].decode("utf-16-le") or "master"
    ack = bytes([1, 0x74, 0, 0, 4]) + bvarchar("Microsoft SQL Server") + bytes([15, 0, 0x07, 0xD0])
    size = str(PACKET_SIZE)
    return (token(0xAD, ack)
            + token(0xE3, b"\x01" + bvarchar(database) + bvarchar("master"))
            + token(0xE3, b"\x07" + bytes([len(COLLATION)]) + COLLATION + b"\x00")
            + token(0xE3, b"\x04" + bvarchar(size) + bvarchar(size))
            + done(DONE, 0))


def read_message(conn):
    kind, data = None, bytearray()
    while True:
        head = read_exact(conn, 8)
        if head is None:
            return None, None
        kind, status, length = head[0], head[1], struct.unpack(">H", head[2:4])[0]
        body = read_exact(conn, length - 8)
        if body is None:
            return None, None
        data += body
        if status & 0x01:
            return kind, bytes(data)


def read_exact(conn, n):
    buf = bytearray()
    while len(buf) < n:
        chunk = conn.recv(n - len(buf))
        if not chunk:
            return None
        buf += chunk
    return bytes(buf)


def send(conn, data):
    step = PACKET_SIZE - 8
    parts = [data[i:i + step] for i in range(0, len(data), step)] or [b""]
    for i, part in enumerate(parts):
        last = i == len(parts) - 1
        conn.sendall(struct.pack(">BBHHBB", REPLY, 1 if last else 0, len(part) + 8, 0, (i + 1) % 256, 0) + part)


def serve(conn):
    open_transactions = []
    handlers = {PRELOGIN: lambda m: prelogin(), LOGIN7: login, SQLBATCH: sql_batch, RPC: rpc,
                ATTENTION: lambda m: done(DONE, DONE_ATTN), TRANSACTION: lambda m: transaction(m, open_transactions)}
    try:
        while True:
            kind, msg = read_message(conn)
            if kind is None:
                return
            try:
                reply = handlers[kind](msg)
            except (KeyError, ValueError, struct.error, UnicodeDecodeError) as e:
                reply = error("bad request: %s" % e) + done(DONE, DONE_ERROR)
            send(conn, reply)
    except OSError:
        pass
    finally:
        if open_transactions:
            end_transaction(open_transactions, "ROLLBACK")
        conn.close()


def main():
    global db
    port, path, scripts = int(sys.argv[1]), sys.argv[2], sys.argv[3:]
    new = not os.path.exists(path)
    db = sqlite3.connect(path, check_same_thread=False, isolation_level=None)
    if new:
        for script in scripts:
            with open(script, encoding="utf-8") as f:
                db.executescript(f.read())
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", port))
    server.listen(50)
    print("listening on 127.0.0.1:%d" % server.getsockname()[1], flush=True)
    while True:
        conn, _ = server.accept()
        threading.Thread(target=serve, args=(conn,), daemon=True).start()


if __name__ == "__main__":
    main()
