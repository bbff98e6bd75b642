"""Part of the SQL Server stand-in (see sqlserver.py): the engine. Keeps each catalog as one SQLite
file and runs the T-SQL shapes the program sends, translated to SQLite.

Interface used by the TDS layer (sqlserver.py):
  server = Server(data_dir)                  one per process; catalogs are <data_dir>/<name>.sqlite
  s = server.session(database or None)       one per TDS connection; raises SqlError(4060) for an unknown catalog
  s.database                                 current catalog name (the TDS layer sends ENVCHANGE when it changes)
  s.execute(sql, params)       -> [Result]   a SQL batch, or sp_executesql's statement with its parameters
  s.call(proc_name, params)    -> [Result]   an RPC naming a procedure (sp_executesql is handled by the TDS layer)
  s.begin() / s.commit() / s.rollback()      transaction-manager requests
  s.reset()                                  pooled-connection reset (back to the login catalog, no open transaction)
  params: list of Param(name '@p0', sqltype 'int'|'nvarchar'|..., value python value or None, output bool)
Results, in order: ResultSet(columns, rows), Done(rowcount or None, cmd), ReturnStatus(value),
OutputParam(name, sqltype, value); an error raises SqlError(number, message, severity=16) or is
returned as Error(...) when the batch goes on after it (or results came before it).
Done.cmd is 'select', 'insert', 'update', 'delete' or None (the DONE token's CurCmd). execute() ends
with an OutputParam for each output parameter it was given. Column.size: declared length in
characters (bytes for varbinary), -1 for MAX, None when unknown. Row values are Python values of the
column's type: int, bool (bit), float, Decimal, datetime, str, bytes, or None.

How it maps: the current catalog is SQLite's `main`; other catalogs named in a statement ([X]..[T],
X.dbo.T) are ATTACHed. Table columns keep their T-SQL type as SQLite's declared type text, e.g.
"nvarchar(50)", "bigint identity(0,1)"; datetimes are stored as 'YYYY-MM-DD HH:MM:SS.fff' text.
IDENTITY is a trigger and a row of __identity; procedures, extended properties and roles live in
the tables __procs, __extprops, __roles of each catalog. sys.*/sysobjects/INFORMATION_SCHEMA views
are temporary tables filled from the catalog when a statement names them. Statements are split the
T-SQL way (';' optional) with IF/ELSE, BEGIN...END, DECLARE/SET, EXEC and transactions. Not taken:
SELECT @var = ..., FOR XML, WHILE, RETURN, user functions, views, triggers (error 102/156/195).
"""
import copy, datetime, decimal, json, os, re, sqlite3, threading, uuid, zlib


class SqlError(Exception):
    def __init__(self, number, message, severity=16, state=1):
        Exception.__init__(self, message)
        self.number, self.message, self.severity, self.state = number, message, severity, state


class Param:
    def __init__(self, name, sqltype, value, output=False, size=None, precision=None, scale=None):
        self.name, self.sqltype, self.value, self.output = name, sqltype, value, output
        self.size, self.precision, self.scale = size, precision, scale


class Column:
    """sqltype: a SQL Server type name: int, bigint, smallint, tinyint, bit, float, real, decimal, money,
    datetime, nvarchar, varchar, nchar, char, ntext, text, xml, varbinary, uniqueidentifier."""
    def __init__(self, name, sqltype, size=None, nullable=True, precision=None, scale=None):
        self.name, self.sqltype, self.size, self.nullable = name, sqltype, size, nullable
        self.precision, self.scale = precision, scale


class ResultSet:
    def __init__(self, columns, rows):
        self.columns, self.rows = columns, rows


class Done:
    def __init__(self, rowcount=None, cmd=None):
        self.rowcount, self.cmd = rowcount, cmd


class ReturnStatus:
    def __init__(self, value):
        self.value = value


class OutputParam:
    def __init__(self, name, sqltype, value):
        self.name, self.sqltype, self.value = name, sqltype, value


class Error:
    def __init__(self, number, message, severity=16, state=1):
        self.number, self.message, self.severity, self.state = number, message, severity, state


# ---------------------------------------------------------------- types and values
# name: (xtype, bytes, precision, scale)
TYPES = {'image': (34, 16, 0, 0), 'text': (35, 16, 0, 0), 'uniqueidentifier': (36, 16, 0, 0), 'date': (40, 3, 10, 0),
         'time': (41, 5, 16, 7), 'datetime2': (42, 8, 27, 7), 'tinyint': (48, 1, 3, 0), 'smallint': (52, 2, 5, 0),
         'int': (56, 4, 10, 0), 'smalldatetime': (58, 4, 16, 0), 'real': (59, 4, 24, 0), 'money': (60, 8, 19, 4),
         'datetime': (61, 8, 23, 3), 'float': (62, 8, 53, 0), 'sql_variant': (98, 8016, 0, 0), 'ntext': (99, 16, 0, 0),
         'bit': (104, 1, 1, 0), 'decimal': (106, 17, 38, 38), 'numeric': (108, 17, 38, 38), 'smallmoney': (122, 4, 10, 4),
         'bigint': (127, 8, 19, 0), 'varbinary': (165, 8000, 0, 0), 'varchar': (167, 8000, 0, 0), 'binary': (173, 8000, 0, 0),
         'char': (175, 8000, 0, 0), 'timestamp': (189, 8, 0, 0), 'nvarchar': (231, 8000, 0, 0), 'nchar': (239, 8000, 0, 0),
         'xml': (241, -1, 0, 0), 'sysname': (231, 256, 0, 0)}
CHARS = {'nvarchar', 'varchar', 'nchar', 'char', 'varbinary', 'binary'}
TEXTS = {'nvarchar', 'varchar', 'nchar', 'char', 'ntext', 'text', 'xml', 'sysname', 'uniqueidentifier'}
INTS = {'int', 'bigint', 'smallint', 'tinyint'}
DATES = {'datetime', 'smalldatetime', 'datetime2', 'date'}
WIRE = {'numeric': 'decimal', 'smallmoney': 'money', 'date': 'datetime', 'datetime2': 'datetime', 'smalldatetime': 'datetime',
        'time': 'nvarchar', 'sysname': 'nvarchar', 'binary': 'varbinary', 'image': 'varbinary', 'timestamp': 'varbinary',
        'sql_variant': 'nvarchar', 'integer': 'bigint', 'blob': 'varbinary'}
DT_RE = re.compile(r'^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$')


def split_type(text):
    """'nvarchar(50)' -> ('nvarchar', '50', None); 'bigint identity(0,1)' -> ('bigint', None, (0, 1))"""
    m = re.match(r'\s*(\w+)\s*(?:\(([^)]*)\))?\s*(?:identity\s*\(\s*(-?\d+)\s*,\s*(-?\d+)\s*\))?', text or '', re.I)
    if not m:
        return (text or '').lower(), None, None
    ident = (int(m.group(3)), int(m.group(4))) if m.group(3) else None
    return m.group(1).lower(), (m.group(2) or '').replace(' ', '').lower() or None, ident


def make_column(name, decl, nullable=True):
    base, args, _ = split_type(decl)
    t = WIRE.get(base, base if base in TYPES else 'nvarchar')
    size = prec = scale = None
    if base in CHARS:
        size = -1 if args == 'max' else int(args or 1)
    elif base in ('ntext', 'text', 'xml', 'image'):
        size = -1
    elif base == 'sysname':
        size = 128
    elif t == 'decimal':
        p = (args or '18,0').split(',')
        prec, scale = int(p[0]), int(p[1]) if len(p) > 1 else 0
    return Column(name, t, size, nullable, prec, scale)


def fmt_dt(d):
    return d.strftime('%Y-%m-%d %H:%M:%S.') + '%03d' % (d.microsecond // 1000)


def parse_dt(v):
    if isinstance(v, datetime.datetime):
        return v
    if isinstance(v, (int, float)):
        return datetime.datetime(1900, 1, 1) + datetime.timedelta(days=v)
    s = str(v).strip()
    if re.match(r'^\d{8}$', s):
        s = s[:4] + '-' + s[4:6] + '-' + s[6:]
    d = datetime.datetime.fromisoformat(s.replace('Z', ''))
    return d.replace(tzinfo=None)


def bindval(v):
    """A Python value as SQLite keeps it."""
    if isinstance(v, bool):
        return int(v)
    if isinstance(v, datetime.datetime):
        return fmt_dt(v)
    if isinstance(v, (datetime.date, datetime.time)):
        return v.isoformat()
    if isinstance(v, decimal.Decimal):
        return int(v) if v == v.to_integral_value() else float(v)
    if isinstance(v, uuid.UUID):
        return str(v).upper()
    if isinstance(v, (bytearray, memoryview)):
        return bytes(v)
    return v


def to_py(sqltype, v):
    """A SQLite value as the Python value of a SQL Server type; conversion errors are error 245."""
    if v is None:
        return None
    t = WIRE.get(sqltype, sqltype)
    try:
        if t in INTS:
            return int(v) if not isinstance(v, str) else int(decimal.Decimal(v.strip()))
        if t == 'bit':
            if isinstance(v, str):
                return v.strip().lower() in ('1', 'true')
            return bool(v)
        if t in ('float', 'real'):
            return float(v)
        if t in ('decimal', 'money'):
            return decimal.Decimal(str(v))
        if t == 'datetime':
            return parse_dt(v)
        if t == 'varbinary':
            return v if isinstance(v, bytes) else str(v).encode('utf-8')
        if isinstance(v, bytes):
            return v.decode('utf-8', 'replace')
        if isinstance(v, float) and v.is_integer():
            return str(int(v))
        return str(v)
    except (ValueError, ArithmeticError, TypeError):
        raise SqlError(245, "Conversion failed when converting the value '%s' to data type %s." % (v, sqltype))


def infer_type(values):
    for v in values:
        if v is None:
            continue
        if isinstance(v, bool):
            return 'bit'
        if isinstance(v, int):
            return 'int' if -2**31 <= v < 2**31 else 'bigint'
        if isinstance(v, float):
            return 'float'
        if isinstance(v, bytes):
            return 'varbinary(max)'
        if isinstance(v, str) and DT_RE.match(v):
            return 'datetime'
        return 'nvarchar(max)'
    return 'int'


def tsql_cast(v, typ, style=None):
    """CAST/CONVERT (style ignored) on SQLite values; the result is kept the SQLite way (datetime as text)."""
    if v is None:
        return None
    base, args, _ = split_type(typ)
    if base in DATES:
        return fmt_dt(parse_dt(v))
    if base in TEXTS:
        s = to_py('nvarchar', v)
        return s if args == 'max' else s[:int(args or 30)]
    return bindval(to_py(WIRE.get(base, base), v))


def _datediff(part, a, b):
    a, b = parse_dt(a), parse_dt(b)
    unit = {'day': 86400, 'dd': 86400, 'hour': 3600, 'hh': 3600, 'minute': 60, 'mi': 60, 'n': 60, 'second': 1, 'ss': 1}[part.lower()]
    return int((b - datetime.datetime(1900, 1, 1)).total_seconds() // unit - (a - datetime.datetime(1900, 1, 1)).total_seconds() // unit)


FUNCS = {  # name: (arg count, python function) registered on every connection under the T-SQL name
    'getdate': (0, lambda: fmt_dt(datetime.datetime.now())), 'getutcdate': (0, lambda: fmt_dt(datetime.datetime.utcnow())),
    'newid': (0, lambda: str(uuid.uuid4()).upper()), 'len': (1, lambda s: None if s is None else len(str(s).rstrip(' '))),
    'datediff': (3, lambda p, a, b: None if a is None or b is None else _datediff(p, a, b)),
    'quotename': (1, lambda s: None if s is None else '[%s]' % s.replace(']', ']]')), 'tsql_cast': (-1, lambda *a: tsql_cast(*a)),
}
RENAME = {'ISNULL': 'ifnull', 'COUNT_BIG': 'count', 'SUBSTRING': 'substr'}
FUNC_TYPES = {'COUNT': 'int', 'COUNT_BIG': 'bigint', 'GETDATE': 'datetime', 'GETUTCDATE': 'datetime', 'LEN': 'int',
              'DATEDIFF': 'int', 'DB_ID': 'int', 'OBJECT_ID': 'int', 'SCOPE_IDENTITY': 'numeric(38,0)',
              'NEWID': 'uniqueidentifier', 'DB_NAME': 'nvarchar(128)', 'QUOTENAME': 'nvarchar(258)'}
HINTS = {'NOLOCK', 'READUNCOMMITTED', 'UPDLOCK', 'ROWLOCK', 'HOLDLOCK', 'TABLOCK', 'TABLOCKX', 'PAGLOCK', 'READPAST',
         'XLOCK', 'SERIALIZABLE', 'REPEATABLEREAD', 'READCOMMITTED', 'NOWAIT', 'INDEX', 'PAD_INDEX', 'FILLFACTOR',
         'STATISTICS_NORECOMPUTE', 'IGNORE_DUP_KEY', 'ALLOW_ROW_LOCKS', 'ALLOW_PAGE_LOCKS', 'DATA_COMPRESSION', 'ONLINE',
         'SORT_IN_TEMPDB', 'DROP_EXISTING', 'FORCESEEK'}
STMT = {'SELECT', 'INSERT', 'UPDATE', 'DELETE', 'IF', 'ELSE', 'BEGIN', 'END', 'DECLARE', 'SET', 'EXEC', 'EXECUTE', 'CREATE',
        'ALTER', 'DROP', 'GRANT', 'REVOKE', 'DENY', 'USE', 'RETURN', 'PRINT', 'COMMIT', 'ROLLBACK', 'TRUNCATE'}
CLAUSE = {'FROM', 'INTO', 'WHERE', 'GROUP', 'HAVING', 'ORDER', 'UNION', 'EXCEPT', 'INTERSECT', 'FOR', 'OPTION'}
JOINS = {'INNER', 'LEFT', 'RIGHT', 'FULL', 'CROSS', 'OUTER', 'JOIN', 'ON', 'WHERE', 'GROUP', 'HAVING', 'ORDER', 'UNION',
         'WITH', 'FOR', 'OPTION', 'AS', 'EXCEPT', 'INTERSECT'} | STMT
OLDVIEWS = {'sysobjects', 'syscolumns', 'systypes', 'syscomments', 'sysindexes', 'sysdatabases'}
SYSVIEWS = {'objects', 'tables', 'indexes', 'database_principals', 'server_principals', 'databases'}
SQLITE_ERRORS = [(r'no such table: (?:\S+\.)?(\S+)', 208, "Invalid object name '%s'."),
                 (r'no such column: (?:\S+\.)?(\S+)', 207, "Invalid column name '%s'."),
                 (r'(?:table|index) "?([^"\s]+)"? already exists', 2714, "There is already an object named '%s' in the database."),
                 (r'near "([^"]*)": syntax error', 102, "Incorrect syntax near '%s'."),
                 (r'no such function: (\S+)', 195, "'%s' is not a recognized built-in function name."),
                 (r'locked|busy', 1222, 'Lock request time out period exceeded (%s).'),
                 (r'user-defined function raised exception|mismatch', 245, 'Conversion failed (%s).')]
# statement-level errors: the batch goes on after them
GOES_ON = {2627, 515, 245, 3728, 1779, 1752, 1781, 2714, 2705, 4924, 1505, 15233, 15217, 15023, 1801, 226}
VERSION = 'Microsoft SQL Server 2019 (stand-in on SQLite %s)' % sqlite3.sqlite_version
META = ['CREATE TABLE IF NOT EXISTS %s."__procs" (name TEXT PRIMARY KEY COLLATE NOCASE, params TEXT, body TEXT, text TEXT)',
        'CREATE TABLE IF NOT EXISTS %s."__extprops" (name TEXT COLLATE NOCASE, tbl TEXT COLLATE NOCASE, col TEXT COLLATE NOCASE, value)',
        'CREATE TABLE IF NOT EXISTS %s."__roles" (name TEXT PRIMARY KEY COLLATE NOCASE)',
        'CREATE TABLE IF NOT EXISTS %s."__identity" (tbl TEXT PRIMARY KEY COLLATE NOCASE, col TEXT, seed INTEGER, inc INTEGER, last INTEGER)']


# ---------------------------------------------------------------- tokens and statements
_TOK = re.compile(r"(?P<ws>\s+|--[^\n]*|/\*.*?\*/)|(?P<str>[Nn]?'(?:[^']|'')*')|(?P<qid>\[(?:[^\]]|\]\])*\]|\"(?:[^\"]|\"\")*\")"
                  r"|(?P<bin>0[xX][0-9a-fA-F]*)|(?P<num>(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)|(?P<sys>@@\w+)|(?P<var>@[\w#$@]+)"
                  r"|(?P<id>[^\W\d][\w#$@]*|#[\w#$@]*)|(?P<op><=|>=|<>|!=|!<|!>|::|\|\||[-+*/%=<>(),.;~&|^!{}])", re.S)


class Tok:
    __slots__ = ('k', 'v', 's', 'e')

    def __init__(self, k, v, s, e):
        self.k, self.v, self.s, self.e = k, v, s, e

    def __repr__(self):
        return self.v


def kw(t):
    return t.v.upper() if t is not None and t.k == 'id' else None


def q(name):
    return '"%s"' % name.replace('"', '""')


def sqlstr(s):
    return "'%s'" % str(s).replace("'", "''")


def tokenize(src):
    out, pos = [], 0
    while pos < len(src):
        m = _TOK.match(src, pos)
        if not m:
            if src[pos] == "'":
                raise SqlError(105, "Unclosed quotation mark after the character string '%s'." % src[pos + 1:pos + 40])
            raise SqlError(102, "Incorrect syntax near '%s'." % src[pos:pos + 20])
        k, text = m.lastgroup, m.group()
        if k != 'ws':
            v = text
            if k == 'str':
                v = text[text.index("'") + 1:-1].replace("''", "'")
            elif k == 'qid':
                v = text[1:-1].replace(']]', ']') if text[0] == '[' else text[1:-1].replace('""', '"')
            out.append(Tok(k, v, m.start(), m.end()))
        pos = m.end()
    return out


def match(toks, i):
    d = 0
    for j in range(i, len(toks)):
        if toks[j].k == 'op' and toks[j].v == '(':
            d += 1
        elif toks[j].k == 'op' and toks[j].v == ')':
            d -= 1
            if d == 0:
                return j
    raise SqlError(102, "Incorrect syntax near '('.")


def split(toks, sep=','):
    out, cur, d = [], [], 0
    for t in toks:
        if t.k == 'op' and t.v == '(':
            d += 1
        elif t.k == 'op' and t.v == ')':
            d -= 1
        if d == 0 and t.k == 'op' and t.v == sep:
            out.append(cur)
            cur = []
        else:
            cur.append(t)
    if cur or out:
        out.append(cur)
    return out


def read_name(toks, i):
    """A dotted name from toks[i]: (['db', '', 'T'], next index); '..' gives an empty part."""
    parts, j, n = [toks[i].v], i + 1, len(toks)
    while j + 1 < n and toks[j].k == 'op' and toks[j].v == '.':
        if toks[j + 1].k in ('id', 'qid'):
            parts.append(toks[j + 1].v)
            j += 2
        elif toks[j + 1].k == 'op' and toks[j + 1].v == '.' and j + 2 < n and toks[j + 2].k in ('id', 'qid'):
            parts.append('')
            j += 1
        else:
            break
    return parts, j


def cond_end(toks, i):
    d = case = 0
    for j in range(i, len(toks)):
        t = toks[j]
        if t.k == 'op':
            d += {'(': 1, ')': -1}.get(t.v, 0)
        elif d == 0 and t.k == 'id':
            k = t.v.upper()
            if k == 'CASE':
                case += 1
            elif k == 'END' and case:
                case -= 1
            elif k in STMT and j > i and not case:
                return j
    raise SqlError(102, "Incorrect syntax near the end of the IF condition.")


def simple_end(toks, i):
    """End of the plain statement starting at toks[i] (T-SQL needs no ';' between statements)."""
    n, first = len(toks), kw(toks[i])
    if first in ('CREATE', 'ALTER') and i + 1 < n and kw(toks[i + 1]) in ('PROCEDURE', 'PROC', 'FUNCTION', 'TRIGGER', 'VIEW'):
        return n
    d = case = 0
    seen = set()
    for j in range(i + 1, n):
        t = toks[j]
        if t.k == 'op':
            if t.v == '(':
                d += 1
            elif t.v == ')':
                d -= 1
            elif t.v == ';' and d == 0:
                return j
            continue
        if d or t.k != 'id':
            continue
        k = t.v.upper()
        if k == 'CASE':
            case += 1
        elif k == 'END':
            if not case:
                return j
            case -= 1
        elif case:
            continue
        elif k in ('TO', 'FROM', 'VALUES'):
            seen.add(k)
        elif k in STMT:
            prev, nx = kw(toks[j - 1]), kw(toks[j + 1]) if j + 1 < n else None
            goes_on = ((k == 'SELECT' and (prev in ('UNION', 'ALL', 'EXCEPT', 'INTERSECT') or
                                           (first == 'INSERT' and not seen & {'VALUES', 'SELECT'})))
                       or (k in ('EXEC', 'EXECUTE') and first == 'INSERT' and not seen & {'VALUES', 'SELECT'})
                       or (k == 'SET' and first == 'UPDATE' and 'SET' not in seen)
                       or (first in ('GRANT', 'REVOKE', 'DENY') and not seen & {'TO', 'FROM'})
                       or (first == 'ALTER' and k in ('ALTER', 'DROP') and nx in ('COLUMN', 'CONSTRAINT')))
            if not goes_on:
                return j
            seen.add(k)
    return n


def parse_list(toks, i, block=False):
    nodes = []
    while i < len(toks):
        if toks[i].k == 'op' and toks[i].v == ';':
            i += 1
        elif block and kw(toks[i]) == 'END':
            return nodes, i + 1
        else:
            node, i = parse_stmt(toks, i)
            nodes.append(node)
    if block:
        raise SqlError(102, "Incorrect syntax near the end of the batch: BEGIN without END.")
    return nodes, i


def parse_stmt(toks, i):
    k, n = kw(toks[i]), len(toks)
    nx = kw(toks[i + 1]) if i + 1 < n else None
    if k == 'IF':
        c = cond_end(toks, i + 1)
        body, j = parse_stmt(toks, c)
        e, other = j, None
        while e < n and toks[e].v == ';':
            e += 1
        if e < n and kw(toks[e]) == 'ELSE':
            other, j = parse_stmt(toks, e + 1)
        return ('if', toks[i + 1:c], body, other), j
    if k == 'BEGIN' and nx not in ('TRAN', 'TRANSACTION', 'DISTRIBUTED'):
        nodes, j = parse_list(toks, i + 1, True)
        return ('block', nodes), j
    if k in ('ELSE', 'END'):
        raise SqlError(156, "Incorrect syntax near the keyword '%s'." % toks[i].v)
    j = simple_end(toks, i)
    return ('stmt', toks[i:j]), j


def join_sql(parts):
    out = ''
    for p in parts:
        if out and not (p in (')', ',', '.') or out[-1] in '(.' or (p == '(' and re.search(r'\w$', out))):
            out += ' '
        out += p
    return out


def oid(cat, name):
    return zlib.crc32(('%s.%s' % (cat, name)).lower().encode('utf-8')) % 2000000000 + 1000


class Col:
    def __init__(self, name):
        self.name, self.type, self.args, self.notnull, self.ident = name, 'int', None, False, None
        self.default = self.dfname = None
        self.bin = False

    @property
    def decl(self):
        return self.type + ('(%s)' % self.args if self.args else '') + (' identity(%d,%d)' % self.ident if self.ident else '')


class Tbl:
    def __init__(self, name):
        self.name, self.cols, self.pk, self.uniques = name, [], None, []

    def col(self, name):
        return next((c for c in self.cols if c.name.lower() == name.lower()), None)


class Frame:
    def __init__(self, src, vars, results):
        self.src, self.vars, self.results = src, vars, results


# ---------------------------------------------------------------- server
class Server:
    def __init__(self, data_dir):
        self.dir = data_dir
        os.makedirs(data_dir, exist_ok=True)
        self.lock = threading.RLock()

    def catalogs(self):
        out = {'master': 'master'}
        for f in sorted(os.listdir(self.dir)):
            if f.lower().endswith('.sqlite'):
                out[f[:-7].lower()] = f[:-7]
        return out

    def find(self, name):
        return self.catalogs().get((name or '').lower())

    def path(self, name):
        return os.path.join(self.dir, name + '.sqlite')

    def db_id(self, name):
        names = list(self.catalogs())
        if name is None or name.lower() not in names:
            return None
        return 1 if name.lower() == 'master' else 4 + names.index(name.lower())

    def create_db(self, name):
        if not name or re.search(r'[\\/:\x00]', name) or name.startswith('.'):
            raise SqlError(102, "Incorrect syntax near '%s'." % name)
        with self.lock:
            if self.find(name) or name.lower() in ('tempdb', 'model', 'msdb'):
                raise SqlError(1801, "Database '%s' already exists. Choose a different database name." % name)
            con = sqlite3.connect(self.path(name), isolation_level=None)
            con.execute('PRAGMA journal_mode=WAL')
            for m in META:
                con.execute(m % 'main')
            con.close()

    def session(self, database=None):
        return Session(self, database)


# ---------------------------------------------------------------- session
class Session:
    def __init__(self, server, database=None):
        self.server = server
        name = server.find(database or 'master')
        if name is None:
            raise SqlError(4060, 'Cannot open database "%s" requested by the login. The login failed.' % database, 11)
        self.login_db, self.con, self.models = name, None, {}
        self.rowcount = self.error = self.trancount = 0
        self.identity = None
        self._open(name)

    # -- connection and catalogs
    def _open(self, name):
        if self.con:
            self.con.close()
        path = ':memory:' if name == 'master' else self.server.path(name)
        self.con = sqlite3.connect(path, check_same_thread=False, isolation_level=None, timeout=15)
        for fname, (n, f) in FUNCS.items():
            self.con.create_function(fname, n, f)
        self.database, self.attached, self.trancount = name, {}, 0
        for m in META:
            self.con.execute(m % 'main')

    def attach(self, catalog):
        name = self.server.find(catalog)
        if name is None or name == 'master' != self.database:
            raise SqlError(208, "Invalid object name '%s'." % catalog)  # resolve() names the whole object
        if name == self.database:
            return 'main'
        alias = q('c_' + re.sub(r'\W', '_', name.lower()))
        if alias not in self.attached:
            if len(self.attached) >= 9 and not self.trancount:
                old = next(iter(self.attached))
                self.con.execute('DETACH DATABASE ' + old)
                del self.attached[old]
            self.con.execute('ATTACH DATABASE ? AS ' + alias, (self.server.path(name),))
            for m in META:
                self.con.execute(m % alias)
            self.attached[alias] = name
        return alias

    def catname(self, alias):
        return self.database if alias == 'main' else self.attached.get(alias, alias)

    def use(self, name):
        found = self.server.find(name)
        if found is None:
            raise SqlError(911, "Database '%s' does not exist. Make sure that the name is entered correctly." % name)
        if found != self.database:
            if self.trancount:
                raise SqlError(226, 'USE statement not allowed within multi-statement transaction.')
            self._open(found)

    # -- transactions
    def begin(self):
        if not self.trancount:
            self.con.execute('BEGIN IMMEDIATE')
        self.trancount += 1

    def commit(self):
        if not self.trancount:
            raise SqlError(3902, 'The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.')
        self.trancount -= 1
        if not self.trancount:
            self.con.execute('COMMIT')

    def rollback(self):
        if not self.trancount:
            raise SqlError(3903, 'The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.')
        self.trancount = 0
        self.con.execute('ROLLBACK')

    def reset(self):
        if self.trancount:
            self.rollback()
        if self.database != self.login_db and self.server.find(self.login_db):
            self._open(self.login_db)

    def close(self):
        self.con.close()

    # -- entry points
    def execute(self, sql, params=()):
        frame = Frame(sql, {p.name.lower(): [p.sqltype, bindval(p.value)] for p in params}, [])
        if not self._run_top(frame, lambda: self.run(parse_list(tokenize(sql), 0)[0], frame)):
            return frame.results
        for p in params:
            if p.output:
                frame.results.append(OutputParam(p.name, p.sqltype, to_py(p.sqltype, frame.vars[p.name.lower()][1])))
        return frame.results

    def call(self, name, params=()):
        frame = Frame('', {}, [])
        args = [((p.name or '').lower() or None, bindval(p.value), p.output) for p in params]
        out = {}
        if not self._run_top(frame, lambda: out.update(self.invoke(read_name(tokenize(name), 0)[0], args, frame.results))):
            return frame.results
        frame.results.append(ReturnStatus(out.get('return', 0)))
        for p in params:
            if p.output:
                frame.results.append(OutputParam(p.name, p.sqltype, to_py(p.sqltype, out.get((p.name or '').lower()))))
        return frame.results

    def _run_top(self, frame, fn):
        try:
            fn()
        except SqlError as e:
            if not frame.results:
                raise
            frame.results.append(Error(e.number, e.message, e.severity, e.state))
            return False
        return True

    # -- control flow
    def run(self, nodes, frame):
        for node in nodes:
            self.run_node(node, frame)

    def run_node(self, node, frame):
        self._made = set()  # system views made for this statement
        if node[0] == 'if':
            if self.cond(node[1], frame):
                self.run_node(node[2], frame)
            elif node[3]:
                self.run_node(node[3], frame)
        elif node[0] == 'block':
            self.run(node[1], frame)
        else:
            try:
                self.stmt(node[1], frame)
                self.error = 0
            except sqlite3.Error as e:
                self.goes_on(self.sqlerr(e), frame)
            except SqlError as e:
                self.goes_on(e, frame)

    def goes_on(self, e, frame):
        self.error = e.number
        if e.number not in GOES_ON:
            raise e
        frame.results.append(Error(e.number, e.message, e.severity, e.state))

    def cond(self, toks, frame):
        b = {}
        sql = 'SELECT CASE WHEN %s THEN 1 ELSE 0 END' % self.tr(toks, frame, b)
        try:
            return self.con.execute(sql, b).fetchone()[0] == 1
        except sqlite3.Error as e:
            raise self.sqlerr(e)

    def scalar(self, toks, frame):
        b = {}
        try:
            return self.con.execute('SELECT ' + self.tr(toks, frame, b), b).fetchone()[0]
        except sqlite3.Error as e:
            raise self.sqlerr(e)

    # -- one statement
    def stmt(self, toks, frame):
        k, n = kw(toks[0]), len(toks)
        k2 = kw(toks[1]) if n > 1 else None
        res = frame.results
        if k == 'SELECT':
            return self.select(toks, frame)
        if k in ('INSERT', 'UPDATE', 'DELETE'):
            return self.dml(k, toks, frame)
        if k == 'CREATE' and k2 == 'TABLE':
            return self.create_table(toks, frame)
        if k == 'ALTER' and k2 == 'TABLE':
            return self.alter_table(toks, frame)
        if k in ('CREATE', 'ALTER') and k2 in ('PROCEDURE', 'PROC'):
            return self.create_proc(toks, frame, k == 'ALTER')
        if k == 'CREATE' and 'INDEX' in [kw(t) for t in toks[1:4]]:
            return self.create_index(toks, frame)
        if k == 'CREATE' and k2 == 'DATABASE':
            self.server.create_db(toks[2].v)
            return res.append(Done())
        if k == 'CREATE' and k2 == 'ROLE':
            if self.con.execute('SELECT 1 FROM "__roles" WHERE name=?', (toks[2].v,)).fetchone():
                raise SqlError(15023, "User, group, or role '%s' already exists in the current database." % toks[2].v)
            self.con.execute('INSERT INTO "__roles" VALUES (?)', (toks[2].v,))
            return res.append(Done())
        if k == 'DROP':
            return self.drop(toks, frame)
        if k == 'USE':
            self.use(toks[1].v)
            return res.append(Done())
        if k in ('EXEC', 'EXECUTE') or (k is not None and k not in STMT | {'WITH'}) or (toks[0].k == 'qid' and n == 1):
            return self.exec_stmt(toks[1:] if k in ('EXEC', 'EXECUTE') else toks, frame)
        if k == 'DECLARE':
            for item in split(toks[1:]):
                eq = next((i for i, t in enumerate(item) if t.v == '='), None)
                typ = join_sql([t.v for t in item[1:eq]])
                frame.vars[item[0].v.lower()] = [split_type(typ)[0], None]
                if eq is not None:
                    self.assign(frame, item[0].v, self.scalar(item[eq + 1:], frame))
            return
        if k == 'SET':
            if toks[1].k == 'var':
                self.assign(frame, toks[1].v, self.scalar(toks[3:], frame))
                self.rowcount = 1
            return
        if k in ('BEGIN', 'COMMIT', 'ROLLBACK'):
            return {'BEGIN': self.begin, 'COMMIT': self.commit, 'ROLLBACK': self.rollback}[k]()
        if k in ('GRANT', 'REVOKE', 'DENY', 'PRINT') or (k in ('CREATE', 'ALTER') and k2 in
                                                                       ('USER', 'LOGIN', 'ROLE', 'AUTHORIZATION', 'SCHEMA')):
            return res.append(Done())
        raise SqlError(156, "Incorrect syntax near the keyword '%s'." % toks[0].v)

    def assign(self, frame, var, value):
        slot = frame.vars.get(var.lower())
        if slot is None:
            raise SqlError(137, 'Must declare the scalar variable "%s".' % var)
        slot[1] = bindval(to_py(slot[0], value)) if slot[0] else value

    def run_sql(self, sql, b):
        try:
            return self.con.execute(sql, b)
        except sqlite3.Error as e:
            raise self.sqlerr(e)

    def select(self, toks, frame):
        if toks[1].k == 'var' and len(toks) > 2 and toks[2].v == '=':
            raise SqlError(102, "Incorrect syntax near '=': SELECT @variable = ... is not supported by the stand-in.")
        b = {}
        cur = self.run_sql(self.tr(toks, frame, b), b)
        rows = cur.fetchall()
        cols = self.describe(toks, cur.description, rows, frame)
        rows = [tuple(to_py(c.sqltype, v) for c, v in zip(cols, r)) for r in rows]
        frame.results.append(ResultSet(cols, rows))
        frame.results.append(Done(len(rows), 'select'))
        self.rowcount = len(rows)

    def dml(self, k, toks, frame):
        if k == 'DELETE' and kw(toks[1]) != 'FROM':
            toks = toks[:1] + [Tok('id', 'FROM', 0, 0)] + toks[1:]
        b = {}
        cur = self.run_sql(self.tr(toks, frame, b), b)
        self.rowcount = max(cur.rowcount, 0)
        if k == 'INSERT':
            i = 2 if kw(toks[1]) == 'INTO' else 1
            _, alias, name = self.resolve(read_name(toks, i)[0])
            row = self.con.execute('SELECT last FROM %s."__identity" WHERE tbl=?' % alias, (name,)).fetchone()
            if row and self.rowcount:
                self.identity = row[0]
        frame.results.append(Done(self.rowcount, k.lower()))

    # -- names and views
    def resolve(self, parts):
        """(view key or None, schema alias, object name) of a dotted name."""
        obj, low = parts[-1], parts[-1].lower()
        sch = parts[-2].lower() if len(parts) > 1 else ''
        db = parts[-3] if len(parts) > 2 else ''
        view = None
        if sch == 'sys' and low in SYSVIEWS:
            view = 'sys.' + low
        elif sch == 'information_schema' and low == 'columns':
            view = 'information_schema.' + low
        elif sch in ('', 'dbo') and low in OLDVIEWS:
            view = low
        if view and db.lower() == 'master' or view in ('sysdatabases', 'sys.databases', 'sys.server_principals'):
            return view, 'main', obj
        try:
            return view, self.attach(db) if db else 'main', obj
        except SqlError:
            raise SqlError(208, "Invalid object name '%s'." % '.'.join(parts))

    def name_sql(self, parts):
        if len(parts) == 2 and parts[0].lower() not in ('dbo', 'sys', 'information_schema'):
            return q(parts[0]) + '.' + q(parts[1])
        view, alias, obj = self.resolve(parts)
        if view:
            return self.view(view, alias)
        if len(parts) == 1 and obj.startswith('#'):
            return 'temp.' + q(obj)
        return (alias + '.' if alias != 'main' else '') + q(obj)

    def view(self, key, alias):
        name = key.replace('.', '_') + ('' if alias == 'main' else '_' + alias.strip('"'))
        if name not in self._made:
            spec, rows = self.view_rows(key, alias)
            self.con.execute('DROP TABLE IF EXISTS temp.%s' % q(name))
            self.con.execute('CREATE TEMP TABLE %s (%s)' % (q(name), ', '.join('%s %s' % (q(c), q(t)) for c, t in spec)))
            if rows:
                self.con.executemany('INSERT INTO temp.%s VALUES (%s)' % (q(name), ','.join('?' * len(spec))), rows)
            self._made.add(name)
        return 'temp.' + q(name)

    def model(self, alias, name):
        row = self.con.execute("SELECT sql FROM %s.sqlite_master WHERE type='table' AND name=? COLLATE NOCASE" % alias,
                               (name,)).fetchone()
        if not row:
            return None
        if row[0] not in self.models:
            toks = tokenize(row[0])
            self.models[row[0]] = self.parse_table(toks, row[0], None, True)
        return self.models[row[0]]

    def tables(self, alias):
        return [self.model(alias, n) for n, in self.con.execute(
            "SELECT name FROM %s.sqlite_master WHERE type='table' ORDER BY rowid" % alias)
            if not n.startswith('__') and not n.startswith('sqlite_')]

    def objects(self, alias):
        """(id, name, type, parent id, table model) of the catalog's objects, as sysobjects lists them."""
        cat, out = self.catname(alias), []
        for m in self.tables(alias):
            tid = oid(cat, m.name)
            out.append((tid, m.name, 'U', 0, m))
            for cname, typ in ([(m.pk[0], 'PK')] if m.pk else []) + [(u[0], 'UQ') for u in m.uniques] + \
                    [(c.dfname, 'D') for c in m.cols if c.default is not None]:
                out.append((oid(cat, cname), cname, typ, tid, None))
        for name, in self.con.execute('SELECT name FROM %s."__procs"' % alias):
            out.append((oid(cat, name), name, 'P', 0, None))
        return out

    def object_id(self, name, typ=None):
        if name is None:
            return None
        parts = read_name(tokenize(name), 0)[0]
        try:
            view, alias, obj = self.resolve(parts)
        except SqlError:
            return None
        for o in self.objects(alias):
            if o[1].lower() == obj.lower() and (not typ or o[2] == typ.strip().upper()):
                return o[0]
        return None

    def view_rows(self, key, alias):
        """(columns [(name, T-SQL type)], rows) of a system view, from the catalog of schema alias."""
        cat, N = self.catname(alias), 'nvarchar(128)'
        if key in ('sysobjects', 'sys.objects', 'sys.tables'):
            objs = [o for o in self.objects(alias) if key != 'sys.tables' or o[2] == 'U']
            if key == 'sysobjects':
                return ([('id', 'int'), ('name', N), ('xtype', 'char(2)'), ('type', 'char(2)'), ('uid', 'smallint'),
                         ('parent_obj', 'int')], [(o[0], o[1], o[2], o[2], 1, o[3]) for o in objs])
            return ([('object_id', 'int'), ('name', N), ('schema_id', 'int'), ('parent_object_id', 'int'), ('type', 'char(2)')],
                    [(o[0], o[1], 1, o[3], o[2]) for o in objs])
        if key in ('syscolumns', 'information_schema.columns'):
            rows = []
            for m in self.tables(alias):
                for n, c in enumerate(m.cols, 1):
                    base, args, _ = split_type(c.decl)
                    x, length, prec, scale = TYPES.get(base, (231, 8000, 0, 0))
                    chars = -1 if base == 'xml' or args == 'max' else int(args or 1) if base in CHARS else None
                    if base in CHARS:
                        length, prec = -1 if chars == -1 else chars * (2 if base in ('nvarchar', 'nchar') else 1), chars
                    elif base in ('decimal', 'numeric'):
                        prec, scale = (int(v) for v in ((args or '18') + ',0').split(',')[:2])
                    coll = ('Latin1_General_BIN' if c.bin else 'SQL_Latin1_General_CP1_CI_AS') if base in TEXTS - {'xml', 'uniqueidentifier'} else None
                    null = int(not (c.notnull or c.ident))
                    num = base in INTS | {'decimal', 'numeric', 'money', 'smallmoney', 'float', 'real'}
                    rows.append((oid(cat, m.name), c.name, n, x, x, length, prec, scale, null, coll) if key == 'syscolumns' else
                                (cat, 'dbo', m.name, c.name, n, self.default_text(c), 'YES' if null else 'NO', base, chars,
                                 length if chars else None, prec if num else None, (2 if base in ('float', 'real') else 10) if num else None,
                                 scale if num else None, 3 if base in DATES else None, None, None,
                                 ('UNICODE' if base[0] == 'n' else 'iso_1') if coll else None, None, None, coll, 0, 0, 0))
            if key == 'syscolumns':
                return list(zip(['id', 'name', 'colid', 'xtype', 'xusertype', 'length', 'prec', 'scale', 'isnullable', 'collation'],
                                ['int', N, 'smallint', 'tinyint', 'smallint', 'smallint', 'smallint', 'int', 'int', N])), rows
            return list(zip(ISC_NAMES, ISC_TYPES)), rows
        if key == 'systypes':
            return (list(zip(['name', 'xtype', 'xusertype', 'length', 'prec', 'scale'], [N, 'tinyint', 'smallint', 'smallint', 'smallint', 'tinyint'])),
                    [(name, x, 256 if name == 'sysname' else x, length, prec, scale) for name, (x, length, prec, scale) in TYPES.items()])
        if key == 'syscomments':
            rows = [(oid(cat, n), 1, t) for n, t in self.con.execute('SELECT name, text FROM %s."__procs"' % alias)]
            rows += [(oid(cat, c.dfname), 1, self.default_text(c)) for m in self.tables(alias) for c in m.cols if c.default is not None]
            return [('id', 'int'), ('colid', 'smallint'), ('text', 'nvarchar(4000)')], rows
        if key in ('sysindexes', 'sys.indexes'):
            rows = []
            for m in self.tables(alias):
                rows += [(oid(cat, m.name), name, i + 1, int(pk)) for i, (name, pk) in enumerate(
                    ([(m.pk[0], 1)] if m.pk else []) + [(u[0], 0) for u in m.uniques] + [(n, 0) for n, in self.con.execute(
                        "SELECT name FROM %s.sqlite_master WHERE type='index' AND tbl_name=? AND sql IS NOT NULL" % alias, (m.name,))])]
            if key == 'sysindexes':
                return [('id', 'int'), ('name', N), ('indid', 'smallint')], [r[:3] for r in rows]
            return [('object_id', 'int'), ('name', N), ('index_id', 'int'), ('is_primary_key', 'bit')], rows
        if key in ('sys.database_principals', 'sys.server_principals'):
            rows = [('public', 0, 'R'), ('dbo', 1, 'S')] + ([('sa', 1, 'S'), ('sysadmin', 3, 'R')] if key == 'sys.server_principals' else
                                                          [(n, 16384, 'R') for n, in self.con.execute('SELECT name FROM %s."__roles"' % alias)])
            return [('name', N), ('principal_id', 'int'), ('type', 'char(1)')], rows
        names = ['name', 'dbid', 'crdate', 'filename'] if key == 'sysdatabases' else ['name', 'database_id', 'create_date', 'physical_name']
        return (list(zip(names + ['recovery_model', 'state_desc'], [N, 'int', 'datetime', 'nvarchar(260)', 'tinyint', 'nvarchar(60)'])),
                [(n, self.server.db_id(n), None if n == 'master' else fmt_dt(datetime.datetime.fromtimestamp(os.path.getctime(self.server.path(n)))),
                  self.server.path(n), 1, 'ONLINE') for n in self.server.catalogs().values()])

    @staticmethod
    def default_text(c):
        if c.default is None:
            return None
        d = c.default.strip()
        while d.startswith('(') and d.endswith(')') and match(tokenize(d), 0) == len(tokenize(d)) - 1:
            d = d[1:-1].strip()
        return '((%s))' % d if re.match(r'^-?\d+(\.\d+)?$', d) else '(%s)' % d

    # -- translation of T-SQL tokens to SQLite text (values of variables go to the dict b)
    def tr(self, toks, frame, b):
        out, lim, depth, i, n, prev = [], {}, 0, 0, len(toks), None
        while i < n:
            t, u = toks[i], kw(toks[i])
            nxt = toks[i + 1] if i + 1 < n else None
            if t.k == 'op':
                if t.v == '(' and kw(nxt) in HINTS and i and toks[i - 1].k in ('id', 'qid') and kw(toks[i - 1]) not in STMT | CLAUSE | {'IN', 'EXISTS', 'AS', 'VALUES', 'ON'}:
                    i = match(toks, i) + 1
                    continue
                if t.v == '(':
                    depth += 1
                elif t.v == ')':
                    if depth in lim:
                        out.append('LIMIT ' + lim.pop(depth))
                    depth -= 1
                if t.v == '+' and self.strish(toks[i - 1] if i else None, frame) or self.strish(nxt, frame) and t.v == '+':
                    out.append('||')
                elif t.v != '::':
                    out.append(t.v)
            elif t.k == 'str':
                out.append(sqlstr(t.v))
            elif t.k == 'num':
                out.append(t.v)
            elif t.k == 'bin':
                h = t.v[2:]
                out.append("X'%s'" % ('0' * (len(h) % 2) + h))
            elif t.k == 'var':
                out.append(self.bind(t.v, frame, b))
            elif t.k == 'sys':
                out.append(self.sysvar(t.v))
            elif u == 'TOP' and prev in ('SELECT', 'DISTINCT', 'ALL'):
                if nxt.v == '(':
                    e = match(toks, i + 1)
                    lim[depth], i = '(%s)' % self.tr(toks[i + 2:e], frame, b), e + 1
                else:
                    lim[depth], i = self.tr([nxt], frame, b), i + 2
                if kw(toks[i] if i < n else None) == 'PERCENT':
                    del lim[depth]
                    i += 1
                if kw(toks[i] if i < n else None) == 'WITH':
                    i += 2
                continue
            elif u == 'WITH' and nxt is not None and nxt.v == '(' and i + 2 < n and kw(toks[i + 2]) in HINTS:
                i = match(toks, i + 1) + 1
                continue
            elif u == 'COLLATE' and nxt is not None:
                out.append('COLLATE ' + ('BINARY' if is_bin(nxt.v) else 'NOCASE'))
                i += 2
                continue
            elif u == 'CURRENT_TIMESTAMP':
                out.append('getdate()')
            else:
                parts, j = read_name(toks, i)
                if j + 1 < n and toks[j].v == '(' and toks[j].k == 'op' and kw(toks[j + 1]) not in HINTS:
                    i = self.func(parts, toks, j, frame, b, out)
                    prev = None
                    continue
                out.append(t.v if t.k == 'id' and len(parts) == 1 and t.v.lower() not in OLDVIEWS and t.v[0] != '#' else self.name_sql(parts))
                i = j
                prev = u
                continue
            prev = u
            i += 1
        if 0 in lim:
            out.append('LIMIT ' + lim[0])
        return join_sql(out)

    def strish(self, t, frame):
        if t is None:
            return False
        if t.k == 'var':
            slot = frame.vars.get(t.v.lower())
            return bool(slot) and (isinstance(slot[1], str) or slot[0] in TEXTS)
        return t.k == 'str'

    def bind(self, var, frame, b):
        slot = frame.vars.get(var.lower())
        if slot is None:
            raise SqlError(137, 'Must declare the scalar variable "%s".' % var)
        key = 'v_' + re.sub(r'\W', '_', var[1:].lower())
        b[key] = slot[1]
        return ':' + key

    def sysvar(self, v):
        val = {'@@ROWCOUNT': self.rowcount, '@@IDENTITY': self.identity, '@@TRANCOUNT': self.trancount, '@@ERROR': self.error,
               '@@SPID': 51, '@@VERSION': VERSION, '@@SERVERNAME': 'localhost', '@@FETCH_STATUS': -1}.get(v.upper())
        return 'NULL' if val is None else sqlstr(val) if isinstance(val, str) else str(val)

    def func(self, parts, toks, j, frame, b, out):
        name, e = parts[-1].upper(), match(toks, j)
        args = split(toks[j + 1:e])
        if name == 'CAST':
            body = toks[j + 1:e]
            a = max(i for i, t in enumerate(body) if kw(t) == 'AS')
            out.append("tsql_cast(%s, %s)" % (self.tr(body[:a], frame, b), sqlstr(join_sql([t.v for t in body[a + 1:]]))))
        elif name == 'CONVERT':
            rest = ''.join(', ' + self.tr(a, frame, b) for a in args[2:])
            out.append("tsql_cast(%s, %s%s)" % (self.tr(args[1], frame, b), sqlstr(join_sql([t.v for t in args[0]])), rest))
        elif name in ('SCOPE_IDENTITY', 'IDENT_CURRENT'):
            out.append('NULL' if self.identity is None else str(self.identity))
        elif name in ('OBJECT_ID', 'DB_ID', 'DB_NAME'):
            vals = [self.scalar(a, frame) for a in args]
            if name == 'OBJECT_ID':
                v = self.object_id(*vals[:2])
            elif name == 'DB_ID':
                v = self.server.db_id(vals[0] if vals and vals[0] is not None else self.database)
            else:
                v = sqlstr(self.database)
            out.append('NULL' if v is None else str(v))
        elif name == 'FN_LISTEXTENDEDPROPERTY':
            a = [('NULL' if kw(x[0]) == 'DEFAULT' else self.tr(x, frame, b)) if x else 'NULL' for x in args] + ['NULL'] * 7
            alias = 'main' if len(parts) < 3 or not parts[0] else self.attach(parts[0])
            out.append("(SELECT CASE WHEN col IS NULL THEN 'TABLE' ELSE 'COLUMN' END AS objtype, coalesce(col, tbl) AS objname, "
                       "name, value FROM %s.\"__extprops\" WHERE (%s IS NULL OR name = %s) AND (%s IS NULL OR tbl = %s) AND "
                       "((%s IS NULL AND col IS NULL) OR (%s IS NOT NULL AND col IS NOT NULL AND (%s IS NULL OR col = %s))))"
                       % (alias, a[0], a[0], a[4], a[4], a[5], a[5], a[6], a[6]))
        else:
            if name == 'DATEDIFF' and args and len(args[0]) == 1 and args[0][0].k == 'id':
                args[0] = [Tok('str', args[0][0].v, 0, 0)]
            fname = RENAME.get(name, parts[-1])
            out.append('%s(%s)' % (fname, ', '.join(self.tr(a, frame, b) for a in args)))
        return e + 1

    # -- result columns: T-SQL names and types from the select list and the tables of FROM
    def describe(self, toks, desc, rows, frame):
        names = [d[0] for d in desc]
        try:
            cols = self.select_cols(toks, frame)
        except (SqlError, sqlite3.Error, IndexError, ValueError):
            cols = None
        if cols is None or len(cols) != len(names):
            cols = [(n, None, True) for n in names]
        return [make_column(name, decl or infer_type(r[i] for r in rows), nullable)
                for i, (name, decl, nullable) in enumerate(cols)]

    def select_cols(self, toks, frame):
        items, i = self.items(toks, 1)
        tables = self.from_tables(toks, i) if i < len(toks) and kw(toks[i]) == 'FROM' else []
        out = []
        for it in items:
            if len(it) == 1 and it[0].v == '*':
                out += [c for _, cols in tables for c in cols or []]
                if any(cols is None for _, cols in tables):
                    return None
            elif len(it) == 3 and it[2].v == '*':
                cols = next((c for a, c in tables if a == it[0].v.lower()), None)
                if cols is None:
                    return None
                out += cols
            else:
                alias, expr = None, it
                if len(it) > 2 and it[1].v == '=' and it[0].k in ('id', 'qid', 'str'):
                    alias, expr = it[0].v, it[2:]
                elif len(it) > 2 and kw(it[-2]) == 'AS':
                    alias, expr = it[-1].v, it[:-2]
                elif len(it) > 1 and it[-1].k in ('id', 'qid', 'str') and kw(it[-1]) not in ('END', 'NULL') and \
                        (it[-2].k != 'op' or it[-2].v == ')') and kw(it[-2]) not in ('AND', 'OR', 'NOT', 'IS', 'LIKE', 'IN', 'THEN', 'ELSE', 'WHEN', 'COLLATE', 'CASE'):
                    alias, expr = it[-1].v, it[:-1]
                decl, nullable = self.expr_type(expr, tables, frame)
                col = read_name(expr, 0)[0][-1] if expr[0].k in ('id', 'qid') and read_name(expr, 0)[1] == len(expr) else ''
                out.append((alias if alias is not None else col, decl, nullable))
        return out

    def items(self, toks, i):
        """The select list from toks[i]: ([item tokens], index of the clause after it)."""
        n = len(toks)
        while i < n and kw(toks[i]) in ('DISTINCT', 'ALL', 'TOP'):
            if kw(toks[i]) == 'TOP':
                i = match(toks, i + 1) + 1 if toks[i + 1].v == '(' else i + 2
                i += kw(toks[i] if i < n else None) == 'PERCENT'
            else:
                i += 1
        d, j = 0, i
        while j < n and not (d == 0 and (kw(toks[j]) in CLAUSE or toks[j].v == ';')):
            d += {'(': 1, ')': -1}.get(toks[j].v, 0) if toks[j].k == 'op' else 0
            j += 1
        return split(toks[i:j]), j

    def from_tables(self, toks, i):
        tables, n, j = [], len(toks), i + 1
        while j < n and kw(toks[j]) not in ('WHERE', 'GROUP', 'HAVING', 'ORDER', 'UNION', 'FOR', 'OPTION', 'EXCEPT') and toks[j].v != ';':
            t = toks[j]
            if kw(t) == 'ON':
                j += 1
                d = 0
                while j < n and not (d == 0 and (kw(toks[j]) in JOINS - {'ON', 'AS'} or toks[j].v == ',')):
                    d += {'(': 1, ')': -1}.get(toks[j].v, 0) if toks[j].k == 'op' else 0
                    j += 1
                continue
            if t.k in ('id', 'qid') and kw(t) not in JOINS or t.v == '(':
                if t.v == '(':
                    parts, j, cols = None, match(toks, j) + 1, None
                else:
                    parts, j = read_name(toks, j)
                    view, alias, obj = self.resolve(parts)
                    cols = self.table_cols(view, alias, obj)
                if j < n and kw(toks[j]) == 'AS':
                    j += 1
                name = parts[-1] if parts else ''
                if j < n and (toks[j].k == 'qid' or (toks[j].k == 'id' and kw(toks[j]) not in JOINS)):
                    name, j = toks[j].v, j + 1
                if j + 1 < n and (kw(toks[j]) == 'WITH' and toks[j + 1].v == '(' or toks[j].v == '(' and kw(toks[j + 1]) in HINTS):
                    j = match(toks, j + (kw(toks[j]) == 'WITH')) + 1
                tables.append((name.lower(), cols))
                continue
            j += 1
        return tables

    def table_cols(self, view, alias, obj):
        if view:
            alias, obj = 'temp', view.replace('.', '_') + ('' if alias == 'main' else '_' + alias.strip('"'))
        return [(r[1], r[2], not r[3] and 'identity' not in r[2].lower())
                for r in self.con.execute('PRAGMA %s.table_info(%s)' % (alias, q(obj)))] or None

    def expr_type(self, expr, tables, frame):
        while len(expr) > 2 and expr[0].v == '(' and match(expr, 0) == len(expr) - 1:
            expr = expr[1:-1]
        t = expr[0]
        if t.k in ('id', 'qid'):
            parts, j = read_name(expr, 0)
            if j == len(expr) and (len(parts) == 1 or len(parts) == 2):
                for a, cols in tables:
                    if len(parts) == 1 or a == parts[0].lower():
                        c = next((c for c in cols or [] if c[0].lower() == parts[-1].lower()), None)
                        if c:
                            return c[1], c[2]
                return None, True
            if j < len(expr) and expr[j].v == '(' and match(expr, j) == len(expr) - 1:
                name, args = parts[-1].upper(), split(expr[j + 1:-1])
                if name in ('MAX', 'MIN', 'ISNULL', 'COALESCE', 'UPPER', 'LOWER', 'LTRIM', 'RTRIM', 'REPLACE', 'SUBSTRING') and args:
                    return self.expr_type(args[0], tables, frame)[0], True
                if name in ('SUM', 'AVG') and args:
                    base = split_type(self.expr_type(args[0], tables, frame)[0] or '')[0]
                    return ('int' if base in ('int', 'smallint', 'tinyint', 'bit') else base or None), True
                if name == 'CAST':
                    body = expr[j + 1:-1]
                    a = max(i for i, x in enumerate(body) if kw(x) == 'AS')
                    return join_sql([x.v for x in body[a + 1:]]), True
                if name == 'CONVERT':
                    return join_sql([x.v for x in args[0]]), True
                return FUNC_TYPES.get(name), True
        if len(expr) == 1:
            if t.k == 'str':
                return 'nvarchar(%d)' % max(len(t.v), 1), False
            if t.k == 'num':
                return ('int' if abs(int(t.v)) < 2**31 else 'bigint') if t.v.isdigit() else 'float', False
            if t.k == 'var':
                slot = frame.vars.get(t.v.lower())
                return (slot[0] if slot and slot[0] in TYPES else None), True
            if t.k == 'sys':
                return ('numeric(38,0)' if t.v.upper() == '@@IDENTITY' else 'nvarchar(256)' if t.v.upper() in
                        ('@@VERSION', '@@SERVERNAME') else 'int'), True
        return None, True

    # -- DDL
    def parse_table(self, toks, src, frame, raw=False):
        """CREATE TABLE tokens (T-SQL, or the SQLite text this engine wrote when raw) -> Tbl."""
        parts, j = read_name(toks, 2)
        m = Tbl(parts[-1])
        e = match(toks, j)
        for item in split(toks[j + 1:e]):
            if kw(item[0]) in ('CONSTRAINT', 'PRIMARY', 'UNIQUE', 'FOREIGN', 'CHECK', 'INDEX'):
                self.table_constraint(m, item)
            else:
                self.coldef(m, item, src, frame, raw)
        return m

    def table_constraint(self, m, item):
        cname = item[1].v if kw(item[0]) == 'CONSTRAINT' else None
        rest = item[2:] if cname else item
        k = kw(rest[0]) if rest else None
        if k in ('PRIMARY', 'UNIQUE'):
            p = next(i for i, t in enumerate(rest) if t.v == '(')
            self.add_key(m, k, cname, rest[p + 1:match(rest, p)])
        elif k == 'DEFAULT':
            f = max(i for i, t in enumerate(rest) if kw(t) == 'FOR')
            c = m.col(rest[f + 1].v)
            if c is None:
                raise SqlError(1752, "Column '%s' in table '%s' is invalid for creating a default constraint." % (rest[f + 1].v, m.name))
            if c.default is not None:
                raise SqlError(1781, 'Column already has a DEFAULT bound to it.')
            c.default, c.dfname = self.tr(rest[1:f], Frame('', {}, []), {}), cname or 'DF__%s__%s' % (m.name, c.name)

    @staticmethod
    def add_key(m, kind, cname, cols):
        cols = [t.v for t in cols if t.k in ('id', 'qid') and kw(t) not in ('ASC', 'DESC')]
        if kind == 'UNIQUE':
            return m.uniques.append((cname or 'UQ__%s__%d' % (m.name, len(m.uniques)), cols))
        if m.pk:
            raise SqlError(1779, "Table '%s' already has a primary key defined on it." % m.name)
        m.pk = (cname or 'PK__%s' % m.name, cols)

    def coldef(self, m, item, src, frame, raw):
        c, j, n, cname = Col(item[0].v), 1, len(item), None
        if j < n and item[j].k in ('id', 'qid') and kw(item[j]) not in ('AS',):
            c.type, c.args, c.ident = split_type(item[j].v)
            j += 1
            if j < n and item[j].v == '(':
                e = match(item, j)
                c.args = ''.join(t.v for t in item[j + 1:e]).lower()
                j = e + 1
        if c.type == 'sysname':
            c.type, c.args = 'nvarchar', '128'
        while j < n:
            k = kw(item[j]) or item[j].v
            if k == 'COLLATE':
                c.bin, j = is_bin(item[j + 1].v), j + 2
            elif k == 'NOT' and kw(item[j + 1]) == 'NULL':
                c.notnull, j = True, j + 2
            elif k == 'IDENTITY':
                c.ident, j = (1, 1), j + 1
                if j < n and item[j].v == '(':
                    e = match(item, j)
                    c.ident, j = tuple(int(x) for x in ''.join(t.v for t in item[j + 1:e]).split(',')), e + 1
            elif k == 'CONSTRAINT':
                cname, j = item[j + 1].v, j + 2
            elif k == 'DEFAULT':
                e = match(item, j + 1) + 1 if item[j + 1].v == '(' else j + 2
                if item[j + 1].v == '-':
                    e += 1
                elif e < n and item[e].v == '(':
                    e = match(item, e) + 1
                body = item[j + 2:e - 1] if item[j + 1].v == '(' and e == match(item, j + 1) + 1 else item[j + 1:e]
                c.default = src[body[0].s:body[-1].e] if raw else self.tr(body, frame or Frame('', {}, []), {})
                c.dfname, cname, j = cname or 'DF__%s__%s' % (m.name, c.name), None, e
            elif k in ('PRIMARY', 'UNIQUE'):
                j += 1
                while j < n and kw(item[j]) in ('CLUSTERED', 'NONCLUSTERED', 'KEY'):
                    j += 1
                e = match(item, j) if j < n and item[j].v == '(' else j - 1
                self.add_key(m, k, cname, item[j + 1:e] if e >= j else item[:1])  # a key on its column, or a list
                j, cname = e + 1, None
            elif k in ('WITH', 'CHECK', 'REFERENCES', 'FOREIGN') and j + 1 < n and item[j + 1].v == '(':
                j = match(item, j + 1) + 1
            else:
                j += 1
        if m.col(c.name):
            raise SqlError(2705, "Column names in each table must be unique. Column name '%s' in table '%s' is specified "
                                 "more than once." % (c.name, m.name))
        m.cols.append(c)

    def ddl(self, m, alias, name=None):
        items = []
        for c in m.cols:
            s = '%s %s' % (q(c.name), q(c.decl))
            if c.type in TEXTS:
                s += ' COLLATE ' + ('BINARY' if c.bin else 'NOCASE')
            if c.notnull and not c.ident:
                s += ' NOT NULL'
            if c.default is not None:
                s += ' CONSTRAINT %s DEFAULT (%s)' % (q(c.dfname), c.default)
            items.append(s)
        for cname, cols in ([m.pk] if m.pk else []):
            items.append('CONSTRAINT %s PRIMARY KEY (%s)' % (q(cname), ', '.join(q(x) for x in cols)))
        for cname, cols in m.uniques:
            items.append('CONSTRAINT %s UNIQUE (%s)' % (q(cname), ', '.join(q(x) for x in cols)))
        return 'CREATE TABLE %s.%s (%s)' % (alias, q(name or m.name), ', '.join(items))

    def identity_trigger(self, alias, m, keep_last=True):
        c = next((c for c in m.cols if c.ident), None)
        self.con.execute('DROP TRIGGER IF EXISTS %s.%s' % (alias, q('__id_' + m.name)))
        if not c:
            return self.con.execute('DELETE FROM %s."__identity" WHERE tbl=?' % alias, (m.name,))
        row = self.con.execute('SELECT last FROM %s."__identity" WHERE tbl=?' % alias, (m.name,)).fetchone()
        self.con.execute('INSERT OR REPLACE INTO %s."__identity" VALUES (?,?,?,?,?)' % alias,
                         (m.name, c.name, c.ident[0], c.ident[1], row[0] if row and keep_last else None))
        t = sqlstr(m.name)
        self.con.execute('CREATE TRIGGER %s.%s AFTER INSERT ON %s FOR EACH ROW WHEN NEW.%s IS NULL BEGIN '
                         'UPDATE "__identity" SET last = CASE WHEN last IS NULL THEN seed ELSE last + inc END WHERE tbl = %s; '
                         'UPDATE %s SET %s = (SELECT last FROM "__identity" WHERE tbl = %s) WHERE rowid = NEW.rowid; END'
                         % (alias, q('__id_' + m.name), q(m.name), q(c.name), t, q(m.name), q(c.name), t))

    def create_table(self, toks, frame):
        _, alias, name = self.resolve(read_name(toks, 2)[0])
        if self.model(alias, name):
            raise SqlError(2714, "There is already an object named '%s' in the database." % name)
        m = self.parse_table(toks, frame.src, frame)
        self.run_sql(self.ddl(m, alias), {})
        self.con.execute('DELETE FROM %s."__identity" WHERE tbl=?' % alias, (m.name,))
        self.identity_trigger(alias, m, False)
        frame.results.append(Done())

    def rebuild(self, alias, old, m):
        tmp = '__rebuild_' + m.name
        idx = [s for s, in self.con.execute("SELECT sql FROM %s.sqlite_master WHERE type='index' AND tbl_name=? AND sql IS NOT NULL"
                                            % alias, (old.name,))]
        common = ', '.join(q(c.name) for c in m.cols if old.col(c.name))
        self.con.execute('SAVEPOINT rebuild')
        try:
            self.con.execute(self.ddl(m, alias, tmp))
            self.con.execute('INSERT INTO %s.%s (%s) SELECT %s FROM %s.%s' % (alias, q(tmp), common, common, alias, q(old.name)))
            self.con.execute('DROP TABLE %s.%s' % (alias, q(old.name)))
            self.con.execute('ALTER TABLE %s.%s RENAME TO %s' % (alias, q(tmp), q(m.name)))
            for s in idx:
                try:
                    self.con.execute(re.sub(r'^(CREATE (UNIQUE )?INDEX )', lambda g: g.group(1) + alias + '.', s, flags=re.I))
                except sqlite3.Error:
                    pass
            self.identity_trigger(alias, m)
            self.con.execute('RELEASE rebuild')
        except sqlite3.Error as e:
            self.con.execute('ROLLBACK TO rebuild')
            self.con.execute('RELEASE rebuild')
            if isinstance(e, sqlite3.IntegrityError):
                raise SqlError(1505, 'The CREATE UNIQUE INDEX statement terminated because a duplicate key was found '
                                     'for the object name \'dbo.%s\'.' % m.name)
            raise self.sqlerr(e)

    def alter_table(self, toks, frame):
        parts, j = read_name(toks, 2)
        _, alias, name = self.resolve(parts)
        old = self.model(alias, name)
        if old is None:
            raise SqlError(4902, "Cannot find the object \"%s\" because it does not exist or you do not have permissions." % name)
        m = copy.deepcopy(old)
        while kw(toks[j]) in ('WITH', 'CHECK', 'NOCHECK'):
            j += 1
        k, rest = kw(toks[j]), toks[j + 1:]
        if k == 'ADD':
            for item in split(rest):
                if kw(item[0]) in ('CONSTRAINT', 'PRIMARY', 'UNIQUE', 'FOREIGN', 'CHECK'):
                    self.table_constraint(m, item)
                else:
                    self.coldef(m, item, frame.src, frame, False)
        elif k == 'ALTER' and kw(rest[0]) == 'COLUMN':
            c = m.col(rest[1].v)
            if c is None:
                raise SqlError(4924, "ALTER TABLE ALTER COLUMN failed because column '%s' does not exist in table '%s'." % (rest[1].v, name))
            tmp = Tbl(name)
            self.coldef(tmp, rest[1:], frame.src, frame, False)
            n = tmp.cols[0]
            c.type, c.args, c.notnull, c.bin = n.type, n.args, n.notnull, n.bin
        elif k == 'DROP':
            kind = kw(rest[0]) if kw(rest[0]) in ('CONSTRAINT', 'COLUMN') else 'CONSTRAINT'
            rest = rest[1:] if kw(rest[0]) in ('CONSTRAINT', 'COLUMN') else rest
            if kw(rest[0]) == 'IF':
                rest = rest[2:]
            for item in split(rest):
                x = item[0].v.lower()
                if kind == 'COLUMN':
                    if not m.col(x):
                        raise SqlError(4924, "ALTER TABLE DROP COLUMN failed because column '%s' does not exist in table '%s'." % (item[0].v, name))
                    m.cols = [c for c in m.cols if c.name.lower() != x]
                elif m.pk and m.pk[0].lower() == x:
                    m.pk = None
                elif any(u[0].lower() == x for u in m.uniques):
                    m.uniques = [u for u in m.uniques if u[0].lower() != x]
                elif any((c.dfname or '').lower() == x for c in m.cols):
                    for c in m.cols:
                        if (c.dfname or '').lower() == x:
                            c.default = c.dfname = None
                else:
                    raise SqlError(3728, "'%s' is not a constraint." % item[0].v)
        if k in ('ADD', 'ALTER', 'DROP'):
            self.rebuild(alias, old, m)
        frame.results.append(Done())

    def create_index(self, toks, frame):
        i = next(i for i, t in enumerate(toks) if kw(t) == 'INDEX')
        unique = any(kw(t) == 'UNIQUE' for t in toks[:i])
        name, on = toks[i + 1].v, i + 2
        parts, j = read_name(toks, on + 1)
        _, alias, table = self.resolve(parts)
        e = match(toks, j)
        cols = [q(t.v) + (' DESC' if kw(toks[x + 1]) == 'DESC' else '') for x, t in enumerate(toks[j + 1:e], j + 1)
                if t.k in ('id', 'qid') and kw(t) not in ('ASC', 'DESC')]
        self.run_sql('CREATE %sINDEX %s.%s ON %s (%s)' % ('UNIQUE ' if unique else '', alias, q(name), q(table), ', '.join(cols)), {})
        frame.results.append(Done())

    def drop(self, toks, frame):
        if kw(toks[1]) != 'INDEX':
            raise SqlError(156, "Incorrect syntax near the keyword '%s'." % toks[1].v)
        rest = toks[2:]
        self.run_sql('DROP INDEX IF EXISTS %s' % q(rest[2].v if len(rest) > 2 and rest[1].v == '.' else rest[0].v), {})
        frame.results.append(Done())

    # -- procedures
    def create_proc(self, toks, frame, alter):
        parts, j = read_name(toks, 2)
        _, alias, name = self.resolve(parts)
        a = next(i for i in range(j, len(toks)) if kw(toks[i]) == 'AS')
        decl = toks[j:a]
        if decl and decl[0].v == '(' and match(decl, 0) == len(decl) - 1:
            decl = decl[1:-1]
        params = []
        for p in split(decl):
            if not p:
                continue
            eq = next((i for i, t in enumerate(p) if t.v == '='), None)
            end = eq if eq is not None else len(p)
            out = any(kw(t) in ('OUTPUT', 'OUT') for t in p)
            typ = join_sql([t.v for t in p[1:end] if kw(t) not in ('OUTPUT', 'OUT', 'READONLY')])
            dflt = [t for t in p[eq + 1:] if kw(t) not in ('OUTPUT', 'OUT', 'READONLY')] if eq is not None else None
            params.append([p[0].v.lower(), typ, self.scalar(dflt, frame) if dflt else None, dflt is not None, out])
        exists = self.con.execute('SELECT 1 FROM %s."__procs" WHERE name=?' % alias, (name,)).fetchone()
        if exists and not alter:
            raise SqlError(2714, "There is already an object named '%s' in the database." % name)
        if alter and not exists:
            raise SqlError(208, "Invalid object name '%s'." % name)
        body = frame.src[toks[a].e:toks[-1].e]
        self.con.execute('INSERT OR REPLACE INTO %s."__procs" VALUES (?,?,?,?)' % alias,
                         (name, json.dumps(params), body, frame.src[toks[0].s:toks[-1].e]))
        frame.results.append(Done())

    def exec_stmt(self, toks, frame):
        if toks[0].v == '(':
            src = self.scalar(toks[1:match(toks, 0)], frame)
            inner = Frame(src, {}, frame.results)
            return self.run(parse_list(tokenize(src), 0)[0], inner)
        parts, j = read_name(toks, 0)
        args, outs = [], {}
        for a in split(toks[j:]):
            if not a:
                continue
            pname = None
            if len(a) > 2 and a[0].k == 'var' and a[1].v == '=':
                pname, a = a[0].v.lower(), a[2:]
            out = kw(a[-1]) in ('OUTPUT', 'OUT')
            a = a[:-1] if out else a
            if out and a[0].k == 'var':
                outs[pname or len(args)] = a[0].v
            args.append((pname, '__default__' if kw(a[0]) == 'DEFAULT' else self.scalar(a, frame), out))
        res = self.invoke(parts, args, frame.results)
        for key, var in outs.items():
            pname = key if isinstance(key, str) else res.get('#%d' % key)
            if pname in res:
                self.assign(frame, var, res[pname])

    def invoke(self, parts, args, results):
        """Runs a procedure: {'return': 0, '@param': value of each parameter, '#n': name of positional parameter n}."""
        name = parts[-1]
        builtin = BUILTINS.get(name.lower())
        if builtin:
            ret = builtin[1](self, bind_args(name, builtin[0], args), results)
            return {'return': ret or 0}
        _, alias, obj = self.resolve(parts)
        row = self.con.execute('SELECT params, body FROM %s."__procs" WHERE name=?' % alias, (obj,)).fetchone()
        if row is None:
            raise SqlError(2812, "Could not find stored procedure '%s'." % name)
        params = json.loads(row[0])
        vals = bind_args(name, [p[0] for p in params], args)
        vars, out = {}, {}
        for n, (pname, typ, dflt, has_dflt, is_out) in enumerate(params):
            out['#%d' % n] = pname
            if pname in vals:
                v = dflt if vals[pname] == '__default__' else vals[pname]
            elif has_dflt:
                v = dflt
            else:
                raise SqlError(201, "Procedure or function '%s' expects parameter '%s', which was not supplied." % (name, pname))
            base = split_type(typ)[0]
            vars[pname] = [base, bindval(to_py(base, v)) if base in TYPES else v]
        frame = Frame(row[1], vars, results)
        self.run(parse_list(tokenize(row[1]), 0)[0], frame)
        out.update({k: to_py(v[0], v[1]) if v[0] in TYPES else v[1] for k, v in frame.vars.items()})
        return out

    # -- errors
    def sqlerr(self, e):
        """A SQLite error as the SQL Server error the program would get."""
        m = str(e)
        g = re.search(r'(?:UNIQUE|PRIMARY KEY) constraint failed: (?:index \'?([^\']+)\'?|([^.]+)\.)', m)
        if g:
            table = g.group(2) or ''
            pk = next((md.pk[0] for md in (self.model(a, table) for a in ['main'] + list(self.attached)) if md and md.pk), None)
            return SqlError(2627, "Violation of PRIMARY KEY constraint '%s'. Cannot insert duplicate key in object 'dbo.%s'."
                            % (pk or g.group(1) or 'PK_' + table, table), 14)
        g = re.search(r'NOT NULL constraint failed: ([^.]+)\.(\S+)', m)
        if g:
            return SqlError(515, "Cannot insert the value NULL into column '%s', table '%s.dbo.%s'; column does not allow "
                                 "nulls. INSERT fails." % (g.group(2), self.database, g.group(1)))
        for pattern, number, text in SQLITE_ERRORS:
            g = re.search(pattern, m)
            if g:
                return SqlError(number, text % (g.groups() or (m,)))
        return SqlError(102, 'Incorrect syntax: %s.' % m)


def is_bin(collation):
    u = collation.upper()
    return u == 'BINARY' or '_BIN' in u or '_CS' in u


def bind_args(proc, names, args):
    out = {}
    for n, (pname, value, _) in enumerate(args):
        if pname is None:
            if n >= len(names):
                raise SqlError(8144, "Procedure or function %s has too many arguments specified." % proc)
            pname = names[n]
        elif pname not in names:
            raise SqlError(8145, "%s is not a parameter for procedure %s." % (pname, proc))
        out[pname] = value
    return out


ISC_NAMES = ['TABLE_CATALOG', 'TABLE_SCHEMA', 'TABLE_NAME', 'COLUMN_NAME', 'ORDINAL_POSITION', 'COLUMN_DEFAULT', 'IS_NULLABLE',
             'DATA_TYPE', 'CHARACTER_MAXIMUM_LENGTH', 'CHARACTER_OCTET_LENGTH', 'NUMERIC_PRECISION', 'NUMERIC_PRECISION_RADIX',
             'NUMERIC_SCALE', 'DATETIME_PRECISION', 'CHARACTER_SET_CATALOG', 'CHARACTER_SET_SCHEMA', 'CHARACTER_SET_NAME',
             'COLLATION_CATALOG', 'COLLATION_SCHEMA', 'COLLATION_NAME', 'IS_SPARSE', 'IS_COLUMN_SET', 'IS_FILESTREAM']
ISC_TYPES = ['nvarchar(128)'] * 4 + ['int', 'nvarchar(4000)', 'varchar(3)', 'nvarchar(128)', 'int', 'int', 'tinyint', 'smallint',
                                     'int', 'smallint'] + ['nvarchar(128)'] * 6 + ['bit'] * 3


def _columns_managed(s, a, results):
    """sys.sp_columns_managed, which SqlConnection.GetSchema("Columns") calls on servers of version 10 and later."""
    s._made = set()
    spec, rows = s.view_rows('information_schema.columns', 'main')
    keep = [i for i, n in enumerate(ISC_NAMES) if n not in ('COLLATION_SCHEMA', 'COLLATION_NAME')]
    want = [a.get('@catalog'), a.get('@owner'), a.get('@table'), a.get('@column')]
    rows = [r for r in rows if all(w in (None, '__default__') or str(w).lower() == str(r[x]).lower()
                                   for w, x in zip(want, (0, 1, 2, 3)))]
    cols = [make_column(ISC_NAMES[i], ISC_TYPES[i]) for i in keep]
    results.append(ResultSet(cols, [tuple(to_py(c.sqltype, r[i]) for c, i in zip(cols, keep)) for r in rows]))
    results.append(Done(len(rows), 'select'))


def _extprop(mode):
    def run(s, a, results):
        name, tbl, col = a.get('@name'), a.get('@level1name'), a.get('@level2name') if a.get('@level2type') else None
        where = 'name=? AND tbl IS ? AND col IS ?'
        found = s.con.execute('SELECT 1 FROM "__extprops" WHERE ' + where, (name, tbl, col)).fetchone()
        if mode == 'add' and found:
            raise SqlError(15233, "Property cannot be added. Property '%s' already exists for '%s'." % (name, col or tbl))
        if mode != 'add' and not found:
            raise SqlError(15217, "Property cannot be updated or deleted. Property '%s' does not exist for '%s'." % (name, col or tbl))
        if mode == 'add':
            s.con.execute('INSERT INTO "__extprops" VALUES (?,?,?,?)', (name, tbl, col, a.get('@value')))
        elif mode == 'update':
            s.con.execute('UPDATE "__extprops" SET value=? WHERE ' + where, (a.get('@value'), name, tbl, col))
        else:
            s.con.execute('DELETE FROM "__extprops" WHERE ' + where, (name, tbl, col))
    return run


def _ignore(s, a, results):
    return 0


EXTP = ['@name', '@value', '@level0type', '@level0name', '@level1type', '@level1name', '@level2type', '@level2name']
BUILTINS = {'sp_addextendedproperty': (EXTP, _extprop('add')), 'sp_updateextendedproperty': (EXTP, _extprop('update')),
            'sp_dropextendedproperty': ([EXTP[0]] + EXTP[2:], _extprop('drop')),
            'sp_columns_managed': (['@catalog', '@owner', '@table', '@column', '@schematype'], _columns_managed)}
for _n in ('sp_addrolemember', 'sp_droprolemember', 'sp_grantdbaccess', 'sp_adduser', 'sp_defaultdb'):
    BUILTINS[_n] = (['@rolename', '@membername', '@loginame', '@name_in_db', '@defdb'], _ignore)
