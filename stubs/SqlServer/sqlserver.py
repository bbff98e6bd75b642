#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, for the program's database paths (System.Data.SqlClient over TDS).

Listens on 127.0.0.1 only and speaks TDS 7.4 as Mono's SqlClient does: PRELOGIN (answered "encryption
not supported", so no TLS), LOGIN7 (any login is accepted; its database is used), SQL batches, RPC
requests (sp_executesql, sp_prepexec/sp_execute, named procedures, output parameters), transaction
manager requests (begin, commit, rollback), attention and pooled-connection reset. The catalogs live in
SQLite files under --data; tsql.py (the engine, beside this file) translates and runs the T-SQL.
It reports server version 9.00 (SQL Server 2005): SqlConnection.GetSchema("Columns") therefore sends a
SELECT from INFORMATION_SCHEMA.COLUMNS. The .sql files named on the command line are run at start
(batches split on lines that are just GO). --log prints each batch, RPC and error to stderr.

  python3 sqlserver.py [--port 1433] [--data DIR] [--log] [file.sql ...]
"""
import argparse, datetime, decimal, os, socketserver, struct, sys, traceback, uuid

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
# data types
INTN, BITN, FLTN, MONEYN, DATETIMN, DECIMALN, NUMERICN, GUIDT = 0x26, 0x68, 0x6D, 0x6E, 0x6F, 0x6A, 0x6C, 0x24
DATEN, TIMEN, DT2N, DTON = 0x28, 0x29, 0x2A, 0x2B
BIGVARBIN, BIGVARCHR, BIGBINARY, BIGCHAR, NVARCHAR, NCHAR = 0xA5, 0xA7, 0xAD, 0xAF, 0xE7, 0xEF
XML, UDT, TEXT, IMAGE, NTEXT, VARIANT, NULLT = 0xF1, 0xF0, 0x23, 0x22, 0x63, 0x62, 0x1F
OLD_BYTELEN = {0x25: BIGVARBIN, 0x27: BIGVARCHR, 0x2D: BIGBINARY, 0x2F: BIGCHAR, 0x37: DECIMALN, 0x3F: NUMERICN}
FIXED = {0x30: (INTN, 1), 0x34: (INTN, 2), 0x38: (INTN, 4), 0x7F: (INTN, 8), 0x32: (BITN, 1), 0x3B: (FLTN, 4),
         0x3E: (FLTN, 8), 0x7A: (MONEYN, 4), 0x3C: (MONEYN, 8), 0x3A: (DATETIMN, 4), 0x3D: (DATETIMN, 8)}
FIXED_OF = {v: k for k, v in FIXED.items()}
BYTELEN = {INTN, BITN, FLTN, MONEYN, DATETIMN, DECIMALN, NUMERICN, GUIDT, DATEN, TIMEN, DT2N, DTON}
USHORTLEN = {BIGVARBIN, BIGVARCHR, BIGBINARY, BIGCHAR, NVARCHAR, NCHAR}
UNICODE = {NVARCHAR, NCHAR, NTEXT, XML}
ANSI = {BIGVARCHR, BIGCHAR, TEXT}
NAMES = {BITN: "bit", DECIMALN: "decimal", NUMERICN: "numeric", GUIDT: "uniqueidentifier", DATEN: "date",
         TIMEN: "time", DT2N: "datetime2", DTON: "datetimeoffset", BIGVARBIN: "varbinary", BIGBINARY: "binary",
         BIGVARCHR: "varchar", BIGCHAR: "char", NVARCHAR: "nvarchar", NCHAR: "nchar", XML: "xml", TEXT: "text",
         NTEXT: "ntext", IMAGE: "image", VARIANT: "sql_variant", UDT: "udt", NULLT: "int"}
SIZED_NAMES = {INTN: {1: "tinyint", 2: "smallint", 4: "int", 8: "bigint"}, FLTN: {4: "real", 8: "float"},
               MONEYN: {4: "smallmoney", 8: "money"}, DATETIMN: {4: "smalldatetime", 8: "datetime"}}
PROCS = {1: "sp_cursor", 2: "sp_cursoropen", 3: "sp_cursorprepare", 4: "sp_cursorexecute",
         5: "sp_cursorprepexec", 6: "sp_cursorunprepare", 7: "sp_cursorfetch", 8: "sp_cursoroption",
         9: "sp_cursorclose", 10: "sp_executesql", 11: "sp_prepare", 12: "sp_execute", 13: "sp_prepexec",
         14: "sp_prepexecrpc", 15: "sp_unprepare"}
EPOCH1900, EPOCH1 = datetime.datetime(1900, 1, 1), datetime.date(1, 1, 1)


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


# ---- types: SQL Server type name -> wire type spec (code, length, precision, scale); length -1 = max ------

def spec_of(sqltype, size=None, precision=None, scale=None):
    t = (sqltype or "").lower().strip()
    if "(" in t:                            # "nvarchar(50)", "decimal(18,2)", "varchar(max)"
        t, args = t.split("(", 1)
        args = [a.strip() for a in args.rstrip(")").split(",")]
        t = t.strip()
        if args[0] == "max":
            size = -1
        elif args[0].isdigit():
            if t in ("decimal", "numeric"):
                precision, scale = int(args[0]), int(args[1]) if len(args) > 1 else 0
            else:
                size = int(args[0])
    ints = {"tinyint": 1, "smallint": 2, "int": 4, "bigint": 8}
    if t in ints:
        return (INTN, ints[t], 0, 0)
    if t == "bit":
        return (BITN, 1, 0, 0)
    if t in ("float", "real"):
        return (FLTN, 4 if t == "real" else 8, 0, 0)
    if t in ("decimal", "numeric"):
        p = precision or 18
        return (DECIMALN, 5 if p <= 9 else 9 if p <= 19 else 13 if p <= 28 else 17, p, scale or 0)
    if t in ("money", "smallmoney"):
        return (MONEYN, 8, 0, 0)
    if t in ("datetime", "smalldatetime"):
        return (DATETIMN, 8, 0, 0)
    if t == "date":
        return (DATEN, 3, 0, 0)
    if t in ("time", "datetime2", "datetimeoffset"):
        return ({"time": TIMEN, "datetime2": DT2N}.get(t, DTON), {"time": 5, "datetime2": 8}.get(t, 10), 0, 7)
    if t == "uniqueidentifier":
        return (GUIDT, 16, 0, 0)
    if t == "xml":
        return (XML, -1, 0, 0)
    sized = size if size and 0 < size else None
    if t in ("varbinary", "binary", "image", "timestamp", "rowversion"):
        return (BIGVARBIN, sized if sized and sized <= 8000 and t != "image" else (8 if t[0] in "tr" else -1), 0, 0)
    if t in ("varchar", "char", "text"):
        return (BIGVARCHR, sized if sized and sized <= 8000 and t != "text" else -1, 0, 0)
    return (NVARCHAR, 2 * sized if sized and sized <= 4000 and t != "ntext" else -1, 0, 0)   # nvarchar, nchar, ntext, ...


def infer_type(values):
    """SQL Server type name for a column the engine left untyped, from its python values"""
    vs = [v for v in values if v is not None]
    if not vs:
        return "int"
    v = vs[0]
    if isinstance(v, bool):
        return "bit"
    if isinstance(v, int):
        return "int" if all(isinstance(x, int) and -2**31 <= x < 2**31 for x in vs) else "bigint"
    for kind, name in ((float, "float"), (decimal.Decimal, "decimal(38,10)"), (datetime.datetime, "datetime"),
                       (datetime.date, "date"), (datetime.time, "time"), (uuid.UUID, "uniqueidentifier"),
                       ((bytes, bytearray, memoryview), "varbinary(max)")):
        if isinstance(v, kind):
            return name
    return "nvarchar(4000)" if all(len(str(x)) <= 4000 for x in vs) else "nvarchar(max)"


def type_info(sp):
    code, length, precision, scale = sp
    if code in FIXED:
        return bytes([code])
    if code in (INTN, BITN, FLTN, MONEYN, DATETIMN, GUIDT):
        return bytes([code, length])
    if code == DECIMALN:
        return bytes([code, length, precision, scale])
    if code == DATEN:
        return bytes([code])
    if code in (TIMEN, DT2N, DTON):
        return bytes([code, scale])
    if code == XML:
        return bytes([code, 0])             # no schema collection
    b = bytes([code]) + struct.pack("<H", 0xFFFF if length < 0 else length)
    return b + COLLATION if code in (BIGVARCHR, NVARCHAR) else b


def to_datetime(v):
    if isinstance(v, datetime.datetime):
        return v
    if isinstance(v, datetime.date):
        return datetime.datetime(v.year, v.month, v.day)
    if isinstance(v, datetime.time):
        return datetime.datetime.combine(EPOCH1900.date(), v)
    if isinstance(v, (int, float)):         # a number of days since 1900-01-01, as SQL Server casts it
        return EPOCH1900 + datetime.timedelta(days=v)
    s = str(v).strip().replace("Z", "+00:00")
    try:
        return datetime.datetime.fromisoformat(s)
    except ValueError:                      # a time of day alone
        return datetime.datetime.combine(EPOCH1900.date(), datetime.time.fromisoformat(s))


def to_text(v):
    if isinstance(v, (bytes, bytearray, memoryview)):
        return bytes(v).decode("utf-8", "replace")
    return str(v)


def time_units(dt, scale):                  # time of day in 10^-scale seconds
    secs = dt.hour * 3600 + dt.minute * 60 + dt.second
    return (secs * 10**6 + dt.microsecond) * 10**scale // 10**6


def encode(sp, v):
    """a python value as the wire value of type spec sp"""
    code, length, precision, scale = sp
    if code in FIXED:                       # NOT NULL column of a fixed-length type: no length byte
        return encode(FIXED[code] + (0, 0), v)[1:]
    plp = length < 0
    if v is None:
        return b"\xff" * 8 if plp else b"\xff\xff" if code in USHORTLEN else b"\x00"
    if code == INTN:
        data = int(v).to_bytes(length, "little", signed=length > 1)
    elif code == BITN:
        data = bytes([0 if str(v).strip().lower() in ("0", "false", "") else 1])
    elif code == FLTN:
        data = struct.pack("<d" if length == 8 else "<f", float(v))
    elif code in (MONEYN, DECIMALN):
        d = decimal.Decimal(str(v)) if not isinstance(v, decimal.Decimal) else v
        n = int((d.scaleb(4 if code == MONEYN else scale)).to_integral_value(decimal.ROUND_HALF_UP))
        if code == MONEYN:
            data = struct.pack("<iI", n >> 32, n & 0xFFFFFFFF)
        else:
            data = bytes([1 if n >= 0 else 0]) + abs(n).to_bytes(length - 1, "little")
    elif code == DATETIMN:
        dt = to_datetime(v).replace(tzinfo=None)
        days = (dt.date() - EPOCH1900.date()).days
        ticks = (time_units(dt, 6) * 300 + 500000) // 10**6
        if ticks >= 300 * 86400:
            days, ticks = days + 1, 0
        data = struct.pack("<iI", days, ticks)
    elif code in (DATEN, TIMEN, DT2N, DTON):
        dt = to_datetime(v)
        if code == DTON and dt.tzinfo is not None:
            offset = int(dt.utcoffset().total_seconds() // 60)
            dt = (dt - dt.utcoffset()).replace(tzinfo=None)
        else:
            offset, dt = 0, dt.replace(tzinfo=None)
        days = (dt.date() - EPOCH1).days.to_bytes(3, "little")
        tlen = 3 if scale <= 2 else 4 if scale <= 4 else 5
        t = time_units(dt, scale).to_bytes(tlen, "little")
        data = {DATEN: days, TIMEN: t, DT2N: t + days}.get(code, t + days + struct.pack("<h", offset))
    elif code == GUIDT:
        data = (v if isinstance(v, uuid.UUID) else uuid.UUID(bytes=bytes(v)) if isinstance(v, (bytes, bytearray))
                else uuid.UUID(str(v))).bytes_le
    elif code in (NVARCHAR, XML):
        data = to_text(v).encode("utf-16-le")
    elif code == BIGVARCHR:
        data = to_text(v).encode("cp1252", "replace")
    else:
        data = bytes(v) if isinstance(v, (bytes, bytearray, memoryview)) else str(v).encode("utf-8")
    if plp:
        return struct.pack("<Q", len(data)) + (struct.pack("<I", len(data)) + data if data else b"") + b"\0\0\0\0"
    return (struct.pack("<H", len(data)) if code in USHORTLEN else bytes([len(data)])) + data


def decode(code, data, scale=0):
    """a wire value (without its length) as a python value"""
    if data is None:
        return None
    if code == INTN:
        return int.from_bytes(data, "little", signed=len(data) > 1)
    if code == BITN:
        return data[0] != 0
    if code == FLTN:
        return struct.unpack("<d" if len(data) == 8 else "<f", data)[0]
    if code == MONEYN:
        n = struct.unpack("<i", data)[0] if len(data) == 4 else (struct.unpack("<i", data[:4])[0] << 32) | \
            struct.unpack("<I", data[4:])[0]
        return decimal.Decimal(n).scaleb(-4)
    if code in (DECIMALN, NUMERICN):
        n = int.from_bytes(data[1:], "little")
        return decimal.Decimal(n if data[0] else -n).scaleb(-scale)
    if code == DATETIMN:
        if len(data) == 4:
            days, minutes = struct.unpack("<HH", data)
            return EPOCH1900 + datetime.timedelta(days=days, minutes=minutes)
        days, ticks = struct.unpack("<iI", data)
        return EPOCH1900 + datetime.timedelta(days=days, microseconds=(ticks * 10**6 + 150) // 300)
    if code == GUIDT:
        return uuid.UUID(bytes_le=bytes(data))
    if code in (DATEN, TIMEN, DT2N, DTON):
        tlen = 0 if code == DATEN else (3 if scale <= 2 else 4 if scale <= 4 else 5)
        t = datetime.timedelta(microseconds=int.from_bytes(data[:tlen], "little") * 10**6 // 10**scale)
        if code == TIMEN:
            return (EPOCH1900 + t).time()
        date = EPOCH1 + datetime.timedelta(days=int.from_bytes(data[tlen:tlen + 3], "little"))
        if code == DATEN:
            return date
        dt = datetime.datetime.combine(date, datetime.time()) + t
        if code == DT2N:
            return dt
        offset = datetime.timedelta(minutes=struct.unpack("<h", data[tlen + 3:tlen + 5])[0])
        return (dt + offset).replace(tzinfo=datetime.timezone(offset))
    if code in UNICODE:
        return bytes(data).decode("utf-16-le").lstrip("\ufeff")
    if code in ANSI:
        return bytes(data).decode("cp1252", "replace")
    return bytes(data)


def read_param(r):
    """one RPC parameter: name, status, TYPE_INFO, value -> tsql.Param"""
    name, status, code = r.bvar(), r.u8(), r.u8()
    length, precision, scale, size = 0, None, 0, None
    code = OLD_BYTELEN.get(code, code)
    if code in FIXED:
        code, length = FIXED[code]
        value = decode(code, r.take(length))
    else:
        if code in (TIMEN, DT2N, DTON):
            scale = r.u8()
        elif code in BYTELEN:
            length = r.u8() if code != DATEN else 3
            if code in (DECIMALN, NUMERICN):
                precision, scale = r.u8(), r.u8()
        elif code in USHORTLEN:
            length = r.num("H")
            if code in (BIGVARCHR, BIGCHAR, NVARCHAR, NCHAR):
                r.take(5)
            size = -1 if length == 0xFFFF else length // 2 if code in (NVARCHAR, NCHAR) else length
        elif code in (TEXT, NTEXT, IMAGE, VARIANT):
            length, size = r.num("I"), -1
            if code != IMAGE and code != VARIANT:
                r.take(5)
        elif code == XML:
            size = -1
            if r.u8():
                r.bvar(), r.bvar(), r.take(r.num("H") * 2)
        elif code == UDT:
            r.num("H"), r.bvar(), r.bvar(), r.bvar()
        elif code != NULLT:
            raise SqlError(8016, "The incoming RPC has an unsupported data type 0x%02X (parameter %s)." % (code, name))
        if code in BYTELEN:
            n = r.u8()
            value = decode(code, r.take(n), scale) if n else None
        elif code in USHORTLEN and length != 0xFFFF:
            n = r.num("H")
            value = None if n == 0xFFFF else decode(code, r.take(n))
        elif code in (TEXT, NTEXT, IMAGE):
            n = r.num("i")
            value = None if n < 0 else decode(code, r.take(n))
        elif code == VARIANT:
            n = r.num("I")
            value, code = (None, code) if n == 0 else read_variant(Reader(r.take(n)))
        elif code == NULLT:
            value = None
        else:
            value = decode(code, r.plp())
    sqltype = SIZED_NAMES[code].get(length, "int") if code in SIZED_NAMES else NAMES.get(code, "sql_variant")
    return Param(name, sqltype, value, bool(status & 1), size, precision, scale)


def read_variant(r):
    code, props = r.u8(), r.u8()
    code = OLD_BYTELEN.get(code, code)
    prop = r.take(props)
    scale = prop[1] if code in (DECIMALN, NUMERICN) else prop[0] if code in (TIMEN, DT2N, DTON) else 0
    code = FIXED.get(code, (code,))[0]
    return decode(code, r.take(len(r.b) - r.pos), scale), code


# ---- results -> tokens ------------------------------------------------------------------------------

def result_set(rs):
    cols = list(rs.columns)
    specs, nullable = [], []
    for i, c in enumerate(cols):
        sqltype = c.sqltype or infer_type(row[i] for row in rs.rows)
        sp = spec_of(sqltype, c.size, c.precision, c.scale)
        if sp[0] in USHORTLEN and sp[1] > 0 and any(len(encode(sp, row[i])) - 2 > sp[1] for row in rs.rows
                                                   if row[i] is not None):
            sp = (sp[0], -1, 0, 0)          # a value longer than declared: send as (max)
        nullable.append(c.nullable or any(row[i] is None for row in rs.rows))
        if not nullable[-1] and (sp[0], sp[1]) in FIXED_OF:
            sp = (FIXED_OF[sp[0], sp[1]], sp[1], 0, 0)   # SqlClient reads NOT NULL columns as fixed-length types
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
        self.size, self.session, self.db, self.packet_id, self.greeted = 4096, None, None, 1, False
        self.prepared, self.next_handle, self.tran = {}, 1, 0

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
                    getattr(self.session, "close", self.session.reset)()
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
                self.db, self.prepared = self.session.database or "master", {}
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
                n = r.num("H")
                name = PROCS.get(n, "procedure id %d" % n)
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
            elif short in ("sp_prepexec", "sp_prepare"):
                handle, self.next_handle = self.next_handle, self.next_handle + 1
                self.prepared[handle] = params[2].value
                params[0].output, params[0].value = True, handle
                if short == "sp_prepexec":
                    status, more = reply.results(self.session.execute(params[2].value, params[3:]), DONEINPROC)
                    outputs.update(more)
            elif short == "sp_execute":
                if params[0].value not in self.prepared:
                    raise SqlError(8179, "Could not find prepared statement with handle %s." % params[0].value)
                status, outputs = reply.results(self.session.execute(self.prepared[params[0].value], params[1:]),
                                                DONEINPROC)
            elif short == "sp_unprepare":
                self.prepared.pop(params[0].value, None)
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
                sqltype = out.sqltype if out is not None and p.sqltype == "sql_variant" else p.sqltype
                sp = spec_of(sqltype, p.size, p.precision, p.scale)
                reply.add(b"\xac" + struct.pack("<H", i) + bvar(p.name) + b"\x01" + struct.pack("<IH", 0, 1) +
                          type_info(sp) + encode(sp, value))
        reply.done(DONEPROC)

    def transaction(self, r, reply):
        kind = r.num("H")
        names = {5: "begin", 7: "commit", 8: "rollback"}
        log("transaction %s [%s]" % (names.get(kind, kind), self.db))
        if kind == 5:
            r.u8()                          # isolation level
            self.session.begin()
            self.tran += 1
            reply.add(envchange(8, b"\x08" + struct.pack("<Q", self.tran), b"\x00"))
        elif kind in (7, 8):
            r.bvar()
            again = r.u8() if r.pos < len(r.b) else 0
            self.session.commit() if kind == 7 else self.session.rollback()
            reply.add(envchange(kind + 2, b"\x00", b"\x08" + struct.pack("<Q", self.tran)))
            if again & 1:
                self.session.begin()
                self.tran += 1
                reply.add(envchange(8, b"\x08" + struct.pack("<Q", self.tran), b"\x00"))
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
    getattr(session, "close", session.reset)()


class Server(socketserver.ThreadingTCPServer):
    daemon_threads, allow_reuse_address = True, True


def main(argv=None, engine=None):
    global ARGS, ENGINE
    p = argparse.ArgumentParser(description="SQL Server stand-in (TDS on 127.0.0.1, catalogs in SQLite)")
    p.add_argument("--port", type=int, default=1433)
    p.add_argument("--data", default=".", help="folder of the catalogs' SQLite files")
    p.add_argument("--log", action="store_true", help="print each batch, RPC and error to stderr")
    p.add_argument("files", nargs="*", help=".sql files run at start")
    ARGS = p.parse_args(argv)
    os.makedirs(ARGS.data, exist_ok=True)
    ENGINE = (engine or tsql.Server)(ARGS.data)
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
