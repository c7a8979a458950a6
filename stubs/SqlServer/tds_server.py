#!/usr/bin/env python3
"""SQL Server stand-in for GarraNor (stubs/, not part of the product).

SQL Server cannot be had where GarraNor is built and tested off Windows. This small server listens on a
loopback port and speaks TDS 7.4 to Mono's own System.Data.SqlClient as SQL Server does: PRELOGIN (no
encryption), LOGIN7 (any login is accepted), SQL batches, commands with parameters (sp_executesql) and
the transaction manager requests that BeginTransaction, Commit and Rollback send. Every statement is
handed to SQLite; the database is made from the product's T-SQL schema, with IDENTITY columns and
GETDATE() mapped. Point the connection string KnowITSQL at it, e.g. Server=127.0.0.1,14330;Database=GarraNor;User ID=garranor;Password=garranor

    python3 stubs/SqlServer/tds_server.py --database /tmp/garranor.db --load stubs/SqlServer/sample-data.sql
"""
import argparse
import datetime
import os
import re
import socketserver
import sqlite3
import struct
import sys

SCHEMA = os.path.join(os.path.dirname(os.path.abspath(__file__)),
                      "..", "..", "GarraNor.Data", "sql", "GarraNor.sql")
PACKET_SIZE = 4096
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General_CI_AS


class BigInt(int):
    """An integer that SQL Server returns as bigint."""


# Column types follow the schema's declared types: bigint (and the identity columns, which SQLite
# declares INTEGER) as bigint, bit as bit, datetime as datetime; text and int as they come.
sqlite3.register_converter("BIGINT", lambda b: BigInt(b))
sqlite3.register_converter("INTEGER", lambda b: BigInt(b))
sqlite3.register_converter("BIT", lambda b: bool(int(b)))
sqlite3.register_converter("DATETIME", lambda b: datetime.datetime.fromisoformat(b.decode()))


def to_sqlite(tsql):
    """Maps the T-SQL forms that the schema uses onto SQLite's."""
    sql = re.sub(r"(?i)\bbigint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER", tsql)
    return re.sub(r"(?i)\(\s*max\s*\)", "", sql)


def open_database(path):
    db = sqlite3.connect(path, timeout=30, isolation_level=None, check_same_thread=False,
                         detect_types=sqlite3.PARSE_DECLTYPES)
    db.create_function("GETDATE", 0, lambda: datetime.datetime.now().isoformat(" ", "milliseconds"))
    return db


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def envchange(kind, new, old):
    return token(0xE3, bytes([kind]) + new + old)


def done(status=0, count=0, command=0, kind=0xFD):
    return struct.pack("<BHHQ", kind, status, command, count)


def error(message, number=50000):
    body = struct.pack("<iBB", number, 1, 16) + us_varchar(message) + b_varchar("GarraNor") + b_varchar("")
    return token(0xAA, body + struct.pack("<i", 1)) + done(0x02)


def column_type(values):
    """The TDS type of a result column: its TYPE_INFO, how each of its values is written, and its NULL."""
    present = [v for v in values if v is not None]
    if present and all(isinstance(v, bool) for v in present):
        return bytes([0x68, 1]), lambda v: bytes([1, int(v)]), b"\x00"
    if present and all(isinstance(v, int) and not isinstance(v, bool) for v in present):
        wide = any(isinstance(v, BigInt) or not -2 ** 31 <= v < 2 ** 31 for v in present)
        size, fmt = (8, "<q") if wide else (4, "<i")
        return bytes([0x26, size]), lambda v: bytes([size]) + struct.pack(fmt, v), b"\x00"
    if present and all(isinstance(v, datetime.datetime) for v in present):
        def write_datetime(v):
            days = (v.date() - datetime.date(1900, 1, 1)).days
            since_midnight = v - datetime.datetime.combine(v.date(), datetime.time())
            return bytes([8]) + struct.pack("<iI", days, round(since_midnight.total_seconds() * 300))
        return bytes([0x6F, 8]), write_datetime, b"\x00"

    def write_text(v):  # nvarchar(max): a PLP value in one chunk
        data = str(v).encode("utf-16-le")
        return struct.pack("<QI", len(data), len(data)) + data + struct.pack("<I", 0) if data else struct.pack("<QI", 0, 0)
    return bytes([0xE7, 0xFF, 0xFF]) + COLLATION, write_text, struct.pack("<Q", 0xFFFFFFFFFFFFFFFF)


def read_parameter(data, offset):
    """One parameter value of a remote procedure call, as SqlClient writes it: nvarchar (its PLP form
    for nvarchar(max)) or an integer; returns the value and the offset after it."""
    kind = data[offset]
    if kind == 0x26:  # INTN: its size, then the value's length (0 for NULL) and bytes
        length = data[offset + 2]
        value = int.from_bytes(data[offset + 3:offset + 3 + length], "little", signed=True) if length else None
        return value, offset + 3 + length
    if kind != 0xE7:
        raise ValueError("parameters of TDS type 0x%02X are not taken" % kind)
    max_length = struct.unpack("<H", data[offset + 1:offset + 3])[0]
    offset += 8  # the type, its maximum length and its collation
    if max_length != 0xFFFF:
        length = struct.unpack("<H", data[offset:offset + 2])[0]
        if length == 0xFFFF:
            return None, offset + 2
        return data[offset + 2:offset + 2 + length].decode("utf-16-le"), offset + 2 + length
    total = struct.unpack("<Q", data[offset:offset + 8])[0]
    offset += 8
    if total == 0xFFFFFFFFFFFFFFFF:
        return None, offset
    value = b""
    while True:
        length = struct.unpack("<I", data[offset:offset + 4])[0]
        offset += 4
        if length == 0:
            return value.decode("utf-16-le"), offset
        value += data[offset:offset + length]
        offset += length


def result_set(description, rows, kind=0xFD):
    columns = [column_type([row[i] for row in rows]) for i in range(len(description))]
    out = struct.pack("<BH", 0x81, len(columns))
    for (type_info, _, _), column in zip(columns, description):
        out += struct.pack("<IH", 0, 0x0001) + type_info + b_varchar(column[0][:128])
    for row in rows:
        out += b"\xD1"
        for (_, write, null), value in zip(columns, row):
            out += null if value is None else write(value)
    return out + done(0x10, len(rows), 0xC1, kind)


class TdsSession(socketserver.BaseRequestHandler):
    def setup(self):
        self.db = open_database(self.server.database)
        self.transaction = 0
        self.packet_id = 0

    def finish(self):
        if self.db.in_transaction:
            self.db.rollback()
        self.db.close()

    def receive(self):
        """One whole message (its packets up to end of message): its type, status and data."""
        data, kind, status = b"", None, 0
        while True:
            header = self.receive_exactly(8)
            if header is None:
                return None, 0, None
            kind, last = header[0], header[1]
            status |= last
            data += self.receive_exactly(struct.unpack(">H", header[2:4])[0] - 8) or b""
            if last & 0x01:
                return kind, status, data

    def receive_exactly(self, count):
        data = b""
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, data):
        """Sends a reply as tabular result packets."""
        size = PACKET_SIZE - 8
        chunks = [data[i:i + size] for i in range(0, len(data), size)] or [b""]
        for i, chunk in enumerate(chunks):
            self.packet_id = (self.packet_id + 1) % 256
            status = 0x01 if i == len(chunks) - 1 else 0x00
            self.request.sendall(struct.pack(">BBHHBB", 0x04, status, len(chunk) + 8, 0x33, self.packet_id, 0) + chunk)

    def handle(self):
        while True:
            kind, status, data = self.receive()
            if kind is None:
                return
            if status & 0x08 and self.db.in_transaction:  # a pooled connection is reset
                self.db.rollback()
            if kind == 0x12:
                self.send(self.prelogin())
            elif kind == 0x10:
                self.send(envchange(4, b_varchar(str(PACKET_SIZE)), b_varchar(str(PACKET_SIZE)))
                          + envchange(7, bytes([len(COLLATION)]) + COLLATION, b"\x00")
                          + token(0xAD, bytes([1]) + bytes([0x74, 0, 0, 4]) + b_varchar("GarraNor SQL Server stand-in")
                                  + bytes([11, 0, 0, 0]))
                          + done())
            elif kind == 0x01:
                self.send(self.batch(data[struct.unpack("<I", data[:4])[0]:].decode("utf-16-le")))
            elif kind == 0x03:
                self.send(self.rpc(data[struct.unpack("<I", data[:4])[0]:]))
            elif kind == 0x0E:
                self.send(self.transaction_request(data[struct.unpack("<I", data[:4])[0]:]))
            else:
                self.send(error("This SQL Server stand-in does not take TDS messages of type %d." % kind))

    def prelogin(self):
        options = [(0, bytes([11, 0, 0, 0, 0, 0])), (1, bytes([2])), (2, bytes([0])), (4, bytes([0]))]
        offset, head, body = 5 * len(options) + 1, b"", b""
        for option, value in options:
            head += struct.pack(">BHH", option, offset + len(body), len(value))
            body += value
        return head + b"\xFF" + body

    def batch(self, sql, parameters=(), kind=0xFD):
        try:
            cursor = self.db.execute(to_sqlite(sql), parameters)
            if cursor.description:
                return result_set(cursor.description, cursor.fetchall(), kind)
            return done(0x10, cursor.rowcount, 0xC3, kind) if cursor.rowcount >= 0 else done(kind=kind)
        except Exception as ex:
            return error(str(ex))

    def rpc(self, data):
        """sp_executesql, as SqlClient sends a command with parameters: the statement, the parameters'
        declarations, then each parameter's value, bound to SQLite by its name (@p0 -> p0)."""
        if data[:4] != struct.pack("<HH", 0xFFFF, 10):
            return error("This SQL Server stand-in takes no remote procedure call but sp_executesql.")
        values, offset = [], 6
        try:
            while offset < len(data):
                name = data[offset + 1:offset + 1 + 2 * data[offset]].decode("utf-16-le")
                offset += 2 + 2 * data[offset]  # the name, then its status flags
                value, offset = read_parameter(data, offset)
                values.append((name, value))
        except (ValueError, IndexError, struct.error) as ex:
            return error("Could not read the remote procedure call's parameters: %s" % ex)
        parameters = {name[1:]: value for name, value in values[2:]}
        return self.batch(values[0][1], parameters, 0xFF) + struct.pack("<Bi", 0x79, 0) + done(kind=0xFE)

    def transaction_request(self, data):
        request = struct.unpack("<H", data[:2])[0]
        descriptor = struct.pack("<Q", self.transaction)
        try:
            if request == 5:
                self.db.execute("BEGIN IMMEDIATE")
                self.transaction += 1
                return envchange(8, b"\x08" + struct.pack("<Q", self.transaction), b"\x00") + done()
            if request == 7:
                self.db.execute("COMMIT")
                return envchange(9, b"\x00", b"\x08" + descriptor) + done()
            if request == 8:
                self.db.execute("ROLLBACK")
                return envchange(10, b"\x00", b"\x08" + descriptor) + done()
        except sqlite3.Error as ex:
            return error(str(ex))
        return error("This SQL Server stand-in does not take transaction manager requests of type %d." % request)


class TdsServer(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    parser = argparse.ArgumentParser(description="SQL Server stand-in for GarraNor: TDS on loopback over SQLite.")
    parser.add_argument("--port", type=int, default=14330, help="loopback port (0 picks a free one)")
    parser.add_argument("--database", default="garranor.db", help="SQLite file; made from the schema when missing")
    parser.add_argument("--schema", default=SCHEMA, help="the T-SQL schema that a new database is made from")
    parser.add_argument("--load", action="append", default=[], help="a T-SQL script run into a new database")
    args = parser.parse_args()

    if not os.path.exists(args.database):
        db = open_database(args.database)
        for script in [args.schema] + args.load:
            with open(script, encoding="utf-8") as f:
                db.executescript(to_sqlite(f.read()))
        db.close()
    server = TdsServer(("127.0.0.1", args.port), TdsSession)
    server.database = args.database
    print("SQL Server stand-in listening on 127.0.0.1,%d (database %s)" % (server.server_address[1], args.database),
          flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
