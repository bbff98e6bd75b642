#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, for the program's database paths (System.Data.SqlClient over TDS).

Listens on 127.0.0.1 only and speaks TDS 7.4 as Mono's SqlClient does: PRELOGIN (answered "encryption
not supported", so no TLS), LOGIN7 (any login is accepted; its database is used), SQL batches, RPC
requests (sp_executesql with typed and output parameters, named procedures), transaction manager
requests (begin, commit, rollback), attention and pooled-connection reset; values of the types the
program's tables and parameters use (int, bit, float, datetime, char/varchar, nvarchar, varbinary, xml).
The catalogs live in SQLite files under --data; tsql.py (the engine, beside this file) translates and
runs the T-SQL. It reports server version 9.00 (SQL Server 2005): SqlConnection.GetSchema("Columns") therefore sends a
SELECT from INFORMATION_SCHEMA.COLUMNS. The .sql files named on the command line are run at start
(batches split on lines that are just GO). --log prints each batch, RPC and error to stderr.

  python3 sqlserver.py [--port 1433] [--data DIR] [--log] [file.sql ...]
"""
import argparse, datetime, os, socketserver, struct, sys, traceback

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import tsql
from tsql import SqlError, Param, ResultSet, Done, ReturnStatus, OutputParam, Error

ARGS, ENGINE = None, None
VERSION = (9, 0, 5000)                      # reported server version: 09.00.5000
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])   # SQL_Latin1_General_CP1_CI_AS (code page 1252)
SERVER_NAME = "SQLSTANDIN"

# packet types and status bits
BATCH, RPC, REPLY, ATTENTION, TRANSACTION, LOGIN, PRELOGIN = 0x01, 0x03, 0x04, 0x06, 0x0E, 0x10, 0x12
EOM, RESET = 0x01, 0x08
# tokens and DONE status bits
DONE, DONEPROC, DONEINPROC = 0xFD, 0xFE, 0xFF
MORE, ERR, COUNT, ATTN = 0x01, 0x02, 0x10, 0x20
SELECT_CMD = 0xC1
CURCMD = {"select": SELECT_CMD, "insert": 0xC3, "delete": 0xC4, "update": 0xC5}
# data types (those the program's columns and parameters use); FIXED: the NOT NULL forms SQL Server sends
INTN, BITN, FLTN, DATETIMN = 0x26, 0x68, 0x6D, 0x6F
BIGVARBIN, BIGVARCHR, NVARCHAR, NTEXT, XML = 0xA5, 0xA7, 0xE7, 0x63, 0xF1
FIXED = {0x30: (INTN, 1), 0x34: (INTN, 2), 0x38: (INTN, 4), 0x7F: (INTN, 8), 0x32: (BITN, 1), 0x3E: (FLTN, 8),
         0x3D: (DATETIMN, 8)}
FIXED_OF = {v: k for k, v in FIXED.items()}
USHORTLEN = {BIGVARBIN, BIGVARCHR, NVARCHAR}
NAMES = {BITN: "bit", DATETIMN: "datetime", BIGVARBIN: "varbinary", BIGVARCHR: "varchar", NVARCHAR: "nvarchar",
         NTEXT: "ntext", XML: "xml"}
SIZED_NAMES = {INTN: {1: "tinyint", 2: "smallint", 4: "int", 8: "bigint"}, FLTN: {4: "real", 8: "float"}}
EPOCH1900 = datetime.datetime(1900, 1, 1)


def log(text):
    if ARGS is not None and ARGS.log:
        sys.stderr.write(text.rstrip() + "\n")
        sys.stderr.flush()


# ---- wire helpers -------------------------------------------------------------------------------

def bvar(s):
    e = (s or "").encode("utf-16-le")[:510]
    return bytes([len(e) // 2]) + e


def usvar(s):
    e = (s or "").encode("utf-16-le")
    return struct.pack("<H", len(e) // 2) + e


class Reader:
    def __init__(self, data, pos=0):
        self.b, self.pos = data, pos

    def take(self, n):
        if self.pos + n > len(self.b):
            raise ValueError("request ends too early")
        self.pos += n
        return self.b[self.pos - n:self.pos]

    def u8(self):
        return self.take(1)[0]

    def num(self, fmt):
        return struct.unpack("<" + fmt, self.take(struct.calcsize("<" + fmt)))[0]

    def bvar(self):
        return self.take(self.u8() * 2).decode("utf-16-le")

    def skip_headers(self):                 # ALL_HEADERS (transaction descriptor, ...): not needed here
        self.take(self.num("I") - 4)
        return self

    def plp(self):
        total = self.num("Q")
        if total == 0xFFFFFFFFFFFFFFFF:
            return None
        parts = []
        while True:
            n = self.num("I")
            if n == 0:
                return b"".join(parts)
            parts.append(self.take(n))


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return b"\xe3" + struct.pack("<H", len(body)) + body


def message(number, text, severity=16, state=1, proc="", line=1):
    """ERROR token, or INFO for severity 10 and below"""
    body = struct.pack("<iBB", number, state, severity) + usvar(text[:4000]) + bvar(SERVER_NAME) + bvar(proc)
    body += struct.pack("<i", line)
    return bytes([0xAA if severity > 10 else 0xAB]) + struct.pack("<H", len(body)) + body


def done_bytes(token, status, curcmd=0, count=0):
    return bytes([token]) + struct.pack("<HHQ", status, curcmd, count)


# ---- types: SQL Server type name -> wire type spec (code, length); length -1 = max -------------------

def spec_of(sqltype, size=None):
    t = sqltype.lower()
    ints = {"tinyint": 1, "smallint": 2, "int": 4, "bigint": 8}
    if t in ints:
        return (INTN, ints[t])
    if t == "bit":
        return (BITN, 1)
    if t in ("float", "real"):
        return (FLTN, 4 if t == "real" else 8)
    if t == "datetime":
        return (DATETIMN, 8)
    if t == "xml":
        return (XML, -1)
    sized = size if size and 0 < size <= 8000 else None
    if t == "varbinary":
        return (BIGVARBIN, sized or -1)
    if t in ("varchar", "char"):
        return (BIGVARCHR, sized or -1)
    return (NVARCHAR, 2 * sized if sized and sized <= 4000 else -1)      # nvarchar, ntext


def type_info(sp):
    code, length = sp
    if code in FIXED:
        return bytes([code])
    if code in (INTN, BITN, FLTN, DATETIMN):
        return bytes([code, length])
    if code == XML:
        return bytes([code, 0])             # no schema collection
    b = bytes([code]) + struct.pack("<H", 0xFFFF if length < 0 else length)
    return b if code == BIGVARBIN else b + COLLATION


def encode(sp, v):
    """a python value (of the column's type, see tsql.to_py) as the wire value of type spec sp"""
    code, length = sp
    if code in FIXED:                       # NOT NULL column of a fixed-length type: no length byte
        return encode(FIXED[code], v)[1:]
    plp = length < 0
    if v is None:
        return b"\xff" * 8 if plp else b"\xff\xff" if code in USHORTLEN else b"\x00"
    if code == INTN:
        data = int(v).to_bytes(length, "little", signed=length > 1)
    elif code == BITN:
        data = bytes([1 if v else 0])
    elif code == FLTN:
        data = struct.pack("<d" if length == 8 else "<f", float(v))
    elif code == DATETIMN:                  # days since 1900-01-01, 1/300 s since midnight
        days = (v.date() - EPOCH1900.date()).days
        ticks = (((v.hour * 3600 + v.minute * 60 + v.second) * 10**6 + v.microsecond) * 300 + 500000) // 10**6
        if ticks >= 300 * 86400:
            days, ticks = days + 1, 0
        data = struct.pack("<iI", days, ticks)
    elif code in (NVARCHAR, XML):
        data = str(v).encode("utf-16-le")
    elif code == BIGVARCHR:
        data = str(v).encode("cp1252", "replace")
    else:
        data = bytes(v)
    if plp:
        return struct.pack("<Q", len(data)) + (struct.pack("<I", len(data)) + data if data else b"") + b"\0\0\0\0"
    return (struct.pack("<H", len(data)) if code in USHORTLEN else bytes([len(data)])) + data


def decode(code, data):
    """a wire value (without its length) as a python value"""
    if data is None:
        return None
    if code == INTN:
        return int.from_bytes(data, "little", signed=len(data) > 1)
    if code == BITN:
        return data[0] != 0
    if code == FLTN:
        return struct.unpack("<d" if len(data) == 8 else "<f", data)[0]
    if code == DATETIMN:
        days, ticks = struct.unpack("<iI", data)
        return EPOCH1900 + datetime.timedelta(days=days, microseconds=(ticks * 10**6 + 150) // 300)
    if code in (NVARCHAR, NTEXT, XML):
        return bytes(data).decode("utf-16-le").lstrip("\ufeff")
    if code == BIGVARCHR:
        return bytes(data).decode("cp1252", "replace")
    return bytes(data)


def read_param(r):
    """one RPC parameter: name, status, TYPE_INFO, value -> tsql.Param"""
    name, status, code = r.bvar(), r.u8(), r.u8()
    length, size = 0, None
    if code in (INTN, BITN, FLTN, DATETIMN):
        length, n = r.u8(), r.u8()
        value = decode(code, r.take(n)) if n else None
    elif code in USHORTLEN:
        length = r.num("H")
        if code != BIGVARBIN:
            r.take(5)                       # collation
        size = -1 if length == 0xFFFF else length // 2 if code == NVARCHAR else length
        if length == 0xFFFF:
            value = decode(code, r.plp())
        else:
            n = r.num("H")
            value = None if n == 0xFFFF else decode(code, r.take(n))
    elif code == NTEXT:                     # sp_executesql's statement when longer than 4000 characters
        r.num("I"), r.take(5)
        n = r.num("i")
        size, value = -1, None if n < 0 else decode(code, r.take(n))
    elif code == XML:
        if r.u8():                          # schema collection
            r.bvar(), r.bvar(), r.take(r.num("H") * 2)
        size, value = -1, decode(code, r.plp())
    else:
        raise SqlError(8016, "The incoming RPC has an unsupported data type 0x%02X (parameter %s)." % (code, name))
    sqltype = SIZED_NAMES[code].get(length, "int") if code in SIZED_NAMES else NAMES[code]
    return Param(name, sqltype, value, bool(status & 1), size)


# ---- results -> tokens ------------------------------------------------------------------------------

def result_set(rs):
    cols = list(rs.columns)
    specs, nullable = [], []
    for i, c in enumerate(cols):
        sp = spec_of(c.sqltype, c.size)
        if sp[0] in USHORTLEN and sp[1] > 0 and any(len(encode(sp, row[i])) - 2 > sp[1] for row in rs.rows
                                                   if row[i] is not None):
            sp = (sp[0], -1)                # a value longer than declared: send as (max)
        nullable.append(c.nullable or any(row[i] is None for row in rs.rows))
        if not nullable[-1] and sp in FIXED_OF:
            sp = (FIXED_OF[sp], sp[1])      # SqlClient reads NOT NULL columns as fixed-length types
        specs.append(sp)
    out = [b"\x81" + struct.pack("<H", len(cols)) + b"".join(
        struct.pack("<IH", 0, int(n)) + type_info(sp) + bvar(c.name) for c, sp, n in zip(cols, specs, nullable))]
    for row in rs.rows:
        out.append(b"\xd1" + b"".join(encode(sp, v) for sp, v in zip(specs, row)))
    return b"".join(out)


class Reply:
    """tokens of one response; DONE tokens stay open until finish() sets the MORE bits"""
    def __init__(self):
        self.items, self.error = [], 0

    def add(self, b):
        self.items.append(b)

    def err(self, number, text, severity=16, state=1, proc=""):
        log("error %d: %s" % (number, text))
        self.add(message(number, text, severity, state, proc))
        if severity > 10:
            self.error = ERR

    def done(self, token, status=0, curcmd=0, count=None):
        self.items.append([token, status | self.error | (COUNT if count is not None else 0), curcmd, count or 0])
        self.error = 0

    def results(self, results, token):
        """engine results as tokens; returns (return status, {output name: value})"""
        rows, status, outputs = None, None, {}
        for res in results:
            if isinstance(res, ResultSet):
                if rows is not None:
                    self.done(token, 0, SELECT_CMD, rows)
                if res.columns:
                    self.add(result_set(res))
                rows = len(res.rows)
            elif isinstance(res, Done):
                count = rows if res.rowcount is None else res.rowcount
                cmd = CURCMD.get(getattr(res, "cmd", None), SELECT_CMD if rows is not None else 0)
                self.done(token, 0, cmd, count)
                rows = None
            elif isinstance(res, Error):
                self.err(res.number, res.message, res.severity, res.state)
            elif isinstance(res, ReturnStatus):
                status = res.value
            elif isinstance(res, OutputParam):
                outputs[res.name.lower()] = res
        if rows is not None:
            self.done(token, 0, SELECT_CMD, rows)
        return status, outputs

    def finish(self, extra=b""):
        """the token stream; 'extra' (ENVCHANGE) goes before the final DONE"""
        if self.error or not self.items or not isinstance(self.items[-1], list):
            self.done(DONE)
        last = len(self.items) - 1
        out = []
        for i, it in enumerate(self.items):
            if i == last:
                out.append(extra)
            if isinstance(it, list):
                out.append(done_bytes(it[0], it[1] | (MORE if i < last else 0), it[2], it[3]))
            else:
                out.append(it)
        return b"".join(out)


def fail(reply, e, proc=""):
    """an exception as an ERROR token: SqlError with its number, anything else as 50000 (traceback logged)"""
    if not isinstance(e, SqlError):
        log(traceback.format_exc())
        e = SqlError(50000, "%s: %s" % (type(e).__name__, e))
    reply.err(e.number, e.message, e.severity, e.state, proc)


# ---- the connection -------------------------------------------------------------------------------

class TdsHandler(socketserver.BaseRequestHandler):
    def setup(self):
        self.size, self.session, self.db, self.packet_id, self.greeted, self.tran = 4096, None, None, 1, False, 0

    def recv(self, n):
        parts = []
        while n:
            chunk = self.request.recv(n)
            if not chunk:
                raise EOFError
            parts.append(chunk)
            n -= len(chunk)
        return b"".join(parts)

    def read_message(self):
        data, status = [], 0
        while True:
            head = self.recv(8)
            kind, st, length = head[0], head[1], struct.unpack(">H", head[2:4])[0]
            if kind == 0x16 or length < 8:  # a TLS record, not a TDS packet
                raise ConnectionError("client sent TLS or a broken packet; this stand-in has no TLS")
            status |= st
            data.append(self.recv(length - 8))
            if st & EOM:
                return kind, status, b"".join(data)

    def send(self, payload, kind=REPLY):
        step, out = self.size - 8, []
        for i in range(0, max(len(payload), 1), step):
            chunk = payload[i:i + step]
            last = i + step >= len(payload)
            out.append(struct.pack(">BBHHBB", kind, EOM if last else 0, len(chunk) + 8, 0, self.packet_id, 0) + chunk)
            self.packet_id = (self.packet_id + 1) & 0xFF
        self.request.sendall(b"".join(out))

    def handle(self):
        try:
            while True:
                kind, status, data = self.read_message()
                if kind == PRELOGIN and not self.greeted:
                    self.greeted = True
                    self.send(self.prelogin())
                elif kind == PRELOGIN:      # a second PRELOGIN carries the TLS handshake
                    log("client started TLS: not supported, closing")
                    return
                elif kind == LOGIN:
                    if not self.login(data):
                        return
                elif self.session is None:
                    log("request type 0x%02X before login, closing" % kind)
                    return
                elif kind == ATTENTION:
                    log("attention")
                    self.send(done_bytes(DONE, ATTN))
                else:
                    self.serve(kind, status, data)
        except (EOFError, ConnectionError) as e:
            if not isinstance(e, EOFError):
                log(str(e))
        except Exception:
            log(traceback.format_exc())
        finally:
            if self.session is not None:
                try:
                    self.session.close()
                except Exception:
                    log(traceback.format_exc())

    def prelogin(self):
        opts = [(0, struct.pack(">BBH", VERSION[0], VERSION[1], VERSION[2]) + b"\0\0"),
                (1, b"\x02"),               # ENCRYPT_NOT_SUP
                (2, b"\x00"), (3, b""), (4, b"\x00")]
        head, body, offset = b"", b"", 5 * len(opts) + 1
        for token, value in opts:
            head += struct.pack(">BHH", token, offset + len(body), len(value))
            body += value
        return head + b"\xff" + body

    def login(self, data):
        def field(i):
            off, n = struct.unpack_from("<HH", data, 36 + 4 * i)
            return data[off:off + 2 * n].decode("utf-16-le")
        requested = struct.unpack_from("<I", data, 8)[0]
        user, app, database = field(1), field(3), field(8)
        log("login user=%s app=%s database=%s" % (user, app, database or "(none)"))
        reply = Reply()
        try:
            self.session = ENGINE.session(database or None)
        except SqlError as e:
            reply.err(e.number, e.message, e.severity, e.state)
            self.send(reply.finish())
            return False
        self.db = self.session.database or "master"
        size = min(max(requested or 4096, 512), 32767)
        ack = bytes([1, 0x74, 0, 0, 4]) + bvar("SQL Server stand-in") + struct.pack(">BBH", *VERSION)
        reply.add(envchange(1, bvar(self.db), bvar("master")))
        reply.add(message(5701, "Changed database context to '%s'." % self.db, 0))
        reply.add(envchange(7, b"\x05" + COLLATION, b"\x00"))
        reply.add(envchange(2, bvar("us_english"), bvar("")))
        reply.add(b"\xad" + struct.pack("<H", len(ack)) + ack)
        reply.add(envchange(4, bvar(str(size)), bvar("4096")))
        self.send(reply.finish())           # still in packets of the old size
        self.size = size
        return True

    def serve(self, kind, status, data):
        reply = Reply()
        try:
            if status & RESET:              # a pooled connection taken again: no ENVCHANGE for this
                self.session.reset()
                self.db = self.session.database or "master"
            if kind == BATCH:
                sql = data[Reader(data).skip_headers().pos:].decode("utf-16-le")
                log("batch [%s]: %s" % (self.db, sql))
                reply.results(self.session.execute(sql, []), DONE)
            elif kind == RPC:
                self.rpc(Reader(data).skip_headers(), reply)
            elif kind == TRANSACTION:
                self.transaction(Reader(data).skip_headers(), reply)
            else:
                raise SqlError(4002, "The incoming tabular data stream (TDS) packet type 0x%02X is not supported."
                               % kind, 20)
        except Exception as e:
            fail(reply, e)
        extra = b""
        new = self.session.database or "master"
        if new != self.db:
            extra = envchange(1, bvar(new), bvar(self.db)) + message(5701, "Changed database context to '%s'." % new, 0)
            self.db = new
        self.send(reply.finish(extra))

    def rpc(self, r, reply):
        while r.pos < len(r.b):
            n = r.num("H")
            if n == 0xFFFF:
                n = r.num("H")                  # a well-known procedure's id: SqlClient sends 10, sp_executesql
                name = "sp_executesql" if n == 10 else "procedure id %d" % n
            else:
                name = r.take(2 * n).decode("utf-16-le")
            r.num("H")                      # option flags
            params = []
            while r.pos < len(r.b) and r.b[r.pos] not in (0x80, 0xFF):
                params.append(read_param(r))
            if r.pos < len(r.b):
                r.pos += 1                  # batch flag: another RPC follows
            self.rpc_one(name, params, reply)

    def rpc_one(self, name, params, reply):
        short = name.split(".")[-1].strip("[]").lower()
        log("rpc %s [%s]: %s" % (name, self.db, ", ".join(
            "%s=%.200r (%s%s)" % (p.name, p.value, p.sqltype, " output" if p.output else "") for p in params)))
        outputs, status = {}, 0
        try:
            if short == "sp_executesql":
                status, outputs = reply.results(self.session.execute(params[0].value, params[2:]), DONEINPROC)
            else:
                status, outputs = reply.results(self.session.call(name, params), DONEINPROC)
        except Exception as e:
            fail(reply, e, name)
            reply.done(DONEPROC)
            return
        reply.add(b"\x79" + struct.pack("<i", status or 0))
        for i, p in enumerate(params):
            out = outputs.get(p.name.lower()) if p.name else None
            if p.output or out is not None:
                value = p.value if out is None else out.value
                sp = spec_of(p.sqltype, p.size)
                reply.add(b"\xac" + struct.pack("<H", i) + bvar(p.name) + b"\x01" + struct.pack("<IH", 0, 1) +
                          type_info(sp) + encode(sp, value))
        reply.done(DONEPROC)

    def transaction(self, r, reply):
        kind = r.num("H")
        names = {5: "begin", 7: "commit", 8: "rollback"}
        log("transaction %s [%s]" % (names.get(kind, kind), self.db))
        if kind == 5:
            self.session.begin()
            self.tran += 1
            reply.add(envchange(8, b"\x08" + struct.pack("<Q", self.tran), b"\x00"))
        elif kind in (7, 8):
            self.session.commit() if kind == 7 else self.session.rollback()
            reply.add(envchange(kind + 2, b"\x00", b"\x08" + struct.pack("<Q", self.tran)))
        else:
            raise SqlError(8509, "Transaction manager request %d (distributed transaction, savepoint) is not "
                                 "supported." % kind)
        reply.done(DONE)


# ---- start ----------------------------------------------------------------------------------------

def run_file(path):
    """runs one .sql file through the engine, batch by batch (lines that are just GO end a batch)"""
    session, batch = ENGINE.session(None), []
    with open(path, encoding="utf-8-sig") as f:
        lines = f.read().splitlines() + ["GO"]
    for line in lines:
        if line.strip().upper() != "GO":
            batch.append(line)
            continue
        sql, batch = "\n".join(batch), []
        if not sql.strip():
            continue
        try:
            errors = [r for r in session.execute(sql, []) if isinstance(r, Error)]
        except SqlError as e:
            errors = [e]
        for e in errors:
            sys.stderr.write("%s: error %d: %s\n" % (path, e.number, e.message))
    session.close()


class Server(socketserver.ThreadingTCPServer):
    daemon_threads, allow_reuse_address = True, True


def main(argv=None):
    global ARGS, ENGINE
    p = argparse.ArgumentParser(description="SQL Server stand-in (TDS on 127.0.0.1, catalogs in SQLite)")
    p.add_argument("--port", type=int, default=1433)
    p.add_argument("--data", default=".", help="folder of the catalogs' SQLite files")
    p.add_argument("--log", action="store_true", help="print each batch, RPC and error to stderr")
    p.add_argument("files", nargs="*", help=".sql files run at start")
    ARGS = p.parse_args(argv)
    os.makedirs(ARGS.data, exist_ok=True)
    ENGINE = tsql.Server(ARGS.data)
    for path in ARGS.files:
        run_file(path)
    with Server(("127.0.0.1", ARGS.port), TdsHandler) as server:
        log("SQL Server stand-in on 127.0.0.1:%d, data in %s" % (ARGS.port, os.path.abspath(ARGS.data)))
        try:
            server.serve_forever()
        except KeyboardInterrupt:
            pass


if __name__ == "__main__":
    main()
