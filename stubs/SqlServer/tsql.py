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
column's type: int, bool (bit), float, datetime, str, bytes, or None.

How it maps: the current catalog is SQLite's `main`; other catalogs named in a statement ([X]..[T])
are ATTACHed. Table columns keep their T-SQL type as SQLite's declared type text, e.g.
"nvarchar(50)", "bigint identity(0,1)"; datetimes are stored as 'YYYY-MM-DD HH:MM:SS.fff' text.
IDENTITY is a trigger and a row of __identity; procedures, extended properties and roles live in
the tables __procs, __extprops, __roles of each catalog. The system views the program reads
(sysobjects, syscolumns, systypes, syscomments, sysdatabases, sys.database_principals,
INFORMATION_SCHEMA.COLUMNS) are temporary tables filled from the catalog when a statement names
them. Statements are split the T-SQL way (';' optional) with IF/ELSE, BEGIN...END and SET @var;
taken: SELECT (TOP, WITH (NOLOCK), FOR XML PATH [, ELEMENTS XSINIL]), INSERT, UPDATE, DELETE, USE,
CREATE DATABASE/ROLE/TABLE, ALTER TABLE (ADD, ALTER COLUMN, DROP CONSTRAINT), CREATE/ALTER PROCEDURE, GRANT (nothing is
enforced) and procedure calls: the catalog's own procedures and sp_addextendedproperty; any other
procedure answers 2812. Types: tinyint, smallint, int, bigint, bit, float, datetime, char, varchar,
nvarchar, varbinary, xml (others are read as nvarchar). Functions are SQLite's, plus OBJECT_ID,
DB_ID, SCOPE_IDENTITY and fn_listextendedproperty.
"""
import copy, datetime, json, os, re, sqlite3, threading, zlib
from xml.sax.saxutils import escape


class SqlError(Exception):
    def __init__(self, number, message, severity=16, state=1):
        Exception.__init__(self, message)
        self.number, self.message, self.severity, self.state = number, message, severity, state


class Param:
    def __init__(self, name, sqltype, value, output=False, size=None):
        self.name, self.sqltype, self.value, self.output, self.size = name, sqltype, value, output, size


class Column:
    """sqltype: one of TYPES' names."""
    def __init__(self, name, sqltype, size=None, nullable=True):
        self.name, self.sqltype, self.size, self.nullable = name, sqltype, size, nullable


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
# name: (xtype, precision as syscolumns.prec gives it for a type without a length)
TYPES = {'tinyint': (48, 3), 'smallint': (52, 5), 'int': (56, 10), 'bigint': (127, 19), 'bit': (104, 1), 'float': (62, 53), 'datetime': (61, 23),
         'char': (175, 0), 'varchar': (167, 0), 'nvarchar': (231, 0), 'varbinary': (165, 0), 'xml': (241, 0)}
CHARS = {'nvarchar', 'varchar', 'char', 'varbinary'}
TEXTS = {'nvarchar', 'varchar', 'char', 'xml'}
INTS = {'tinyint', 'smallint', 'int', 'bigint'}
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
    size = (-1 if args == 'max' else int(args or 1)) if base in CHARS else -1 if base == 'xml' else None
    return Column(name, base if base in TYPES else 'nvarchar', size, nullable)


def fmt_dt(d):
    return d.strftime('%Y-%m-%d %H:%M:%S.') + '%03d' % (d.microsecond // 1000)


def bindval(v):
    """A Python value as SQLite keeps it."""
    if isinstance(v, bool):
        return int(v)
    if isinstance(v, datetime.datetime):
        return fmt_dt(v)
    return v


def to_py(sqltype, v):
    """A SQLite value as the Python value of a SQL Server type; conversion errors are error 245."""
    if v is None:
        return None
    try:
        if sqltype in INTS:
            return int(v)
        if sqltype == 'bit':
            return v.strip().lower() in ('1', 'true') if isinstance(v, str) else bool(v)
        if sqltype == 'float':
            return float(v)
        if sqltype == 'datetime':
            return v if isinstance(v, datetime.datetime) else datetime.datetime.fromisoformat(str(v).strip())
        if sqltype == 'varbinary':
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


FUNC_TYPES = {'COUNT': 'int', 'DB_ID': 'int', 'OBJECT_ID': 'int'}
STMT = {'SELECT', 'INSERT', 'UPDATE', 'DELETE', 'IF', 'ELSE', 'BEGIN', 'END', 'SET', 'EXEC', 'EXECUTE', 'CREATE',
        'ALTER', 'GRANT', 'USE'}
CLAUSE = {'FROM', 'WHERE', 'GROUP', 'ORDER', 'FOR'}
JOINS = {'INNER', 'LEFT', 'RIGHT', 'FULL', 'CROSS', 'OUTER', 'JOIN', 'ON', 'WITH', 'AS'} | CLAUSE | STMT
OLDVIEWS = {'sysobjects', 'syscolumns', 'systypes', 'syscomments', 'sysdatabases'}
SQLITE_ERRORS = [(r'no such table: (?:\S+\.)?(\S+)', 208, "Invalid object name '%s'."),
                 (r'no such column: (?:\S+\.)?(\S+)', 207, "Invalid column name '%s'."),
                 (r'table "?([^"\s]+)"? already exists', 2714, "There is already an object named '%s' in the database."),
                 (r'near "([^"]*)": syntax error', 102, "Incorrect syntax near '%s'."),
                 (r'no such function: (\S+)', 195, "'%s' is not a recognized built-in function name."),
                 (r'locked|busy', 1222, 'Lock request time out period exceeded (%s).'),
                 (r'mismatch', 245, 'Conversion failed (%s).')]
# statement-level errors: the batch goes on after them
GOES_ON = {2627, 515, 2714, 1801, 15023, 15233, 3728, 1779, 2705, 4924, 1505}
META = ['CREATE TABLE IF NOT EXISTS %s."__procs" (name TEXT PRIMARY KEY COLLATE NOCASE, params TEXT, body TEXT, text TEXT)',
        'CREATE TABLE IF NOT EXISTS %s."__extprops" (name TEXT COLLATE NOCASE, tbl TEXT COLLATE NOCASE, col TEXT COLLATE NOCASE, value)',
        'CREATE TABLE IF NOT EXISTS %s."__roles" (name TEXT PRIMARY KEY COLLATE NOCASE)',
        'CREATE TABLE IF NOT EXISTS %s."__identity" (tbl TEXT PRIMARY KEY COLLATE NOCASE, col TEXT, seed INTEGER, inc INTEGER, last INTEGER)']


# ---------------------------------------------------------------- tokens and statements
_TOK = re.compile(r"(?P<ws>\s+|--[^\n]*|/\*.*?\*/)|(?P<str>[Nn]?'(?:[^']|'')*')|(?P<qid>\[(?:[^\]]|\]\])*\]|\"(?:[^\"]|\"\")*\")"
                  r"|(?P<num>(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)|(?P<sys>@@\w+)|(?P<var>@[\w#$@]+)"
                  r"|(?P<id>[^\W\d][\w#$@]*)|(?P<op><=|>=|<>|!=|::|[-+*/%=<>(),.;])", re.S)


class Tok:
    __slots__ = ('k', 'v', 's', 'e')

    def __init__(self, k, v, s, e):
        self.k, self.v, self.s, self.e = k, v, s, e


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
    if first in ('CREATE', 'ALTER') and i + 1 < n and kw(toks[i + 1]) in ('PROCEDURE', 'PROC'):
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
        elif k in ('TO', 'VALUES'):
            seen.add(k)
        elif k in STMT:
            nx = kw(toks[j + 1]) if j + 1 < n else None
            goes_on = ((k == 'SELECT' and first == 'INSERT' and not seen & {'VALUES', 'SELECT'})
                       or (k == 'SET' and first == 'UPDATE' and 'SET' not in seen)
                       or (first == 'GRANT' and 'TO' not in seen)
                       or (first == 'ALTER' and k == 'ALTER' and nx == 'COLUMN'))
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
    if k == 'IF':
        c = cond_end(toks, i + 1)
        body, j = parse_stmt(toks, c)
        e, other = j, None
        while e < n and toks[e].v == ';':
            e += 1
        if e < n and kw(toks[e]) == 'ELSE':
            other, j = parse_stmt(toks, e + 1)
        return ('if', toks[i + 1:c], body, other), j
    if k == 'BEGIN':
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
        self.name, self.type, self.args, self.notnull, self.ident, self.bin = name, 'int', None, False, None, False

    @property
    def decl(self):
        return self.type + ('(%s)' % self.args if self.args else '') + (' identity(%d,%d)' % self.ident if self.ident else '')


class Tbl:
    def __init__(self, name):
        self.name, self.cols, self.pk = name, [], None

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
            if self.find(name):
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
        self.rowcount = self.trancount = 0
        self.identity = None
        self._open(name)

    # -- connection and catalogs
    def _open(self, name):
        if self.con:
            self.con.close()
        path = ':memory:' if name == 'master' else self.server.path(name)
        self.con = sqlite3.connect(path, check_same_thread=False, isolation_level=None, timeout=15)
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
            self.con.execute('ATTACH DATABASE ? AS ' + alias, (self.server.path(name),))
            self.attached[alias] = name
        return alias

    def catname(self, alias):
        return self.database if alias == 'main' else self.attached.get(alias, alias)

    def use(self, name):
        found = self.server.find(name)
        if found is None:
            raise SqlError(911, "Database '%s' does not exist. Make sure that the name is entered correctly." % name)
        if found != self.database:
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
        args = [((p.name or '').lower() or None, bindval(p.value)) for p in params]
        if self._run_top(frame, lambda: self.invoke(read_name(tokenize(name), 0)[0], args, frame.results)):
            frame.results.append(ReturnStatus(0))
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
            except sqlite3.Error as e:
                self.goes_on(self.sqlerr(e), frame)
            except SqlError as e:
                self.goes_on(e, frame)

    def goes_on(self, e, frame):
        if e.number not in GOES_ON:
            raise e
        frame.results.append(Error(e.number, e.message, e.severity, e.state))

    def cond(self, toks, frame):
        b = {}
        return self.run_sql('SELECT CASE WHEN %s THEN 1 ELSE 0 END' % self.tr(toks, frame, b), b).fetchone()[0] == 1

    def scalar(self, toks, frame):
        b = {}
        return self.run_sql('SELECT ' + self.tr(toks, frame, b), b).fetchone()[0]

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
        if k == 'CREATE' and k2 == 'DATABASE':
            self.server.create_db(toks[2].v)
            return res.append(Done())
        if k == 'CREATE' and k2 == 'ROLE':
            if self.con.execute('SELECT 1 FROM "__roles" WHERE name=?', (toks[2].v,)).fetchone():
                raise SqlError(15023, "User, group, or role '%s' already exists in the current database." % toks[2].v)
            self.con.execute('INSERT INTO "__roles" VALUES (?)', (toks[2].v,))
            return res.append(Done())
        if k == 'USE':
            self.use(toks[1].v)
            return res.append(Done())
        if k == 'SET' and n > 3 and toks[1].k == 'var' and toks[2].v == '=':
            self.assign(frame, toks[1].v, self.scalar(toks[3:], frame))
            self.rowcount = 1
            return
        if k == 'GRANT':                    # taken, nothing is enforced
            return res.append(Done())
        if k in ('EXEC', 'EXECUTE') or (k is not None and k not in STMT):
            return self.exec_stmt(toks[1:] if k in ('EXEC', 'EXECUTE') else toks, frame)
        raise SqlError(156, "Incorrect syntax near the keyword '%s'." % toks[0].v)

    def assign(self, frame, var, value):
        slot = frame.vars.get(var.lower())
        if slot is None:
            raise SqlError(137, 'Must declare the scalar variable "%s".' % var)
        slot[1] = bindval(to_py(slot[0], value)) if slot[0] in TYPES else value

    def run_sql(self, sql, b):
        try:
            return self.con.execute(sql, b)
        except sqlite3.Error as e:
            raise self.sqlerr(e)

    def select(self, toks, frame):
        x = next((i for i in range(len(toks) - 1) if kw(toks[i]) == 'FOR' and kw(toks[i + 1]) == 'XML'), len(toks))
        b = {}
        cur = self.run_sql(self.tr(toks[:x], frame, b), b)
        rows = cur.fetchall()
        cols = self.describe(toks[:x], cur.description, rows)
        rows = [tuple(to_py(c.sqltype, v) for c, v in zip(cols, r)) for r in rows]
        if x < len(toks):
            cols, rows = for_xml(cols, rows, toks[x + 2:])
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
        if sch == 'sys' and low == 'database_principals':
            view = 'sys.' + low
        elif sch == 'information_schema' and low == 'columns':
            view = 'information_schema.' + low
        elif sch in ('', 'dbo') and low in OLDVIEWS:
            view = low
        if view and db.lower() == 'master' or view == 'sysdatabases':
            return view, 'main', obj
        try:
            return view, self.attach(db) if db else 'main', obj
        except SqlError:
            raise SqlError(208, "Invalid object name '%s'." % '.'.join(parts))

    def name_sql(self, parts):
        if len(parts) == 2 and parts[0].lower() not in ('dbo', 'sys', 'information_schema'):
            return q(parts[0]) + '.' + q(parts[1])          # alias.column
        view, alias, obj = self.resolve(parts)
        if view:
            return self.view(view, alias)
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
            self.models[row[0]] = self.parse_table(tokenize(row[0]))
        return self.models[row[0]]

    def tables(self, alias):
        return [self.model(alias, n) for n, in self.con.execute(
            "SELECT name FROM %s.sqlite_master WHERE type='table' ORDER BY rowid" % alias)
            if not n.startswith('__') and not n.startswith('sqlite_')]

    def objects(self, alias):
        """(id, name, type) of the catalog's tables and procedures, as sysobjects lists them."""
        cat = self.catname(alias)
        return [(oid(cat, m.name), m.name, 'U') for m in self.tables(alias)] + \
               [(oid(cat, n), n, 'P') for n, in self.con.execute('SELECT name FROM %s."__procs"' % alias)]

    def object_id(self, name, typ=None):
        if name is None:
            return None
        try:
            view, alias, obj = self.resolve(read_name(tokenize(name), 0)[0])
        except SqlError:
            return None
        return next((o[0] for o in self.objects(alias)
                     if o[1].lower() == obj.lower() and (not typ or o[2] == typ.strip().upper())), None)

    def view_rows(self, key, alias):
        """(columns [(name, T-SQL type)], rows) of a system view, from the catalog of schema alias."""
        cat, N = self.catname(alias), 'nvarchar(128)'
        if key == 'sysobjects':
            return [('id', 'int'), ('name', N), ('xtype', 'char(2)'), ('type', 'char(2)')], \
                   [(i, n, t, t) for i, n, t in self.objects(alias)]
        if key == 'systypes':
            used = {split_type(c.decl)[0] for m in self.tables(alias) for c in m.cols}
            return [('name', N), ('xtype', 'tinyint'), ('xusertype', 'smallint')], \
                   [(t, TYPES[t][0], TYPES[t][0]) for t in sorted({t if t in TYPES else 'nvarchar' for t in used})]
        if key == 'syscomments':
            return [('id', 'int'), ('text', 'nvarchar(4000)')], \
                   [(oid(cat, n), t) for n, t in self.con.execute('SELECT name, text FROM %s."__procs"' % alias)]
        if key == 'sysdatabases':
            return [('name', N), ('dbid', 'int')], [(n, self.server.db_id(n)) for n in self.server.catalogs().values()]
        if key == 'sys.database_principals':
            return [('name', N), ('type', 'char(1)')], \
                   [(n, 'R') for n, in self.con.execute('SELECT name FROM %s."__roles"' % alias)]
        rows = []                               # syscolumns, information_schema.columns
        for m in self.tables(alias):
            for n, c in enumerate(m.cols, 1):
                base, args, _ = split_type(c.decl)
                x, prec = TYPES.get(base, (231, 0))
                chars = (-1 if args == 'max' else int(args or 1)) if base in CHARS else -1 if base == 'xml' else None
                coll = ('Latin1_General_BIN' if c.bin else 'SQL_Latin1_General_CP1_CI_AS') if base in TEXTS - {'xml'} else None
                octets = None if chars is None else -1 if chars == -1 else chars * (2 if base == 'nvarchar' else 1)
                if key == 'syscolumns':
                    rows.append((oid(cat, m.name), c.name, x, prec if chars is None else chars, coll))
                else:
                    nullable = 'NO' if c.notnull or c.ident else 'YES'
                    num = base in INTS | {'float'}
                    radix = (2 if base == 'float' else 10) if num else None
                    charset = ('UNICODE' if base == 'nvarchar' else 'iso_1') if coll else None
                    rows.append((cat, 'dbo', m.name, c.name, n, None, nullable, base, chars, octets, prec if num else None,
                                 radix, 0 if base in INTS else None, 3 if base == 'datetime' else None, None, None, charset, None))
        if key == 'syscolumns':
            return [('id', 'int'), ('name', N), ('xtype', 'tinyint'), ('prec', 'smallint'), ('collation', N)], rows
        return list(zip(ISC_NAMES, ISC_TYPES)), rows

    # -- translation of T-SQL tokens to SQLite text (values of variables go to the dict b)
    def tr(self, toks, frame, b):
        out, lim, depth, i, n, prev = [], {}, 0, 0, len(toks), None
        while i < n:
            t, u = toks[i], kw(toks[i])
            nxt = toks[i + 1] if i + 1 < n else None
            if t.k == 'op':
                if t.v == '(':
                    depth += 1
                elif t.v == ')':
                    if depth in lim:
                        out.append('LIMIT ' + lim.pop(depth))
                    depth -= 1
                out.append(t.v)
            elif t.k == 'str':
                out.append(sqlstr(t.v))
            elif t.k == 'num':
                out.append(t.v)
            elif t.k == 'var':
                out.append(self.bind(t.v, frame, b))
            elif t.k == 'sys':
                if t.v.upper() != '@@ROWCOUNT':
                    raise SqlError(137, 'Must declare the scalar variable "%s".' % t.v)
                out.append(str(self.rowcount))
            elif u == 'TOP' and prev in ('SELECT', 'DISTINCT'):
                if nxt.v == '(':
                    e = match(toks, i + 1)
                    lim[depth], i = '(%s)' % self.tr(toks[i + 2:e], frame, b), e + 1
                else:
                    lim[depth], i = self.tr([nxt], frame, b), i + 2
                continue
            elif u == 'WITH' and nxt is not None and nxt.v == '(' and i + 2 < n and kw(toks[i + 2]) == 'NOLOCK':
                i = match(toks, i + 1) + 1      # the table hint WITH (NOLOCK)
                continue
            else:
                parts, j = read_name(toks, i)
                if j + 1 < n and toks[j].v == '(' and toks[j].k == 'op':
                    i = self.func(parts, toks, j, frame, b, out)
                    prev = None
                    continue
                out.append(t.v if t.k == 'id' and len(parts) == 1 and t.v.lower() not in OLDVIEWS else self.name_sql(parts))
                i = j
                prev = u
                continue
            prev = u
            i += 1
        if 0 in lim:
            out.append('LIMIT ' + lim[0])
        return join_sql(out)

    def bind(self, var, frame, b):
        slot = frame.vars.get(var.lower())
        if slot is None:
            raise SqlError(137, 'Must declare the scalar variable "%s".' % var)
        key = 'v_' + re.sub(r'\W', '_', var[1:].lower())
        b[key] = slot[1]
        return ':' + key

    def func(self, parts, toks, j, frame, b, out):
        name, e = parts[-1].upper(), match(toks, j)
        args = split(toks[j + 1:e])
        if name == 'SCOPE_IDENTITY':
            out.append('NULL' if self.identity is None else str(self.identity))
        elif name in ('OBJECT_ID', 'DB_ID'):
            vals = [self.scalar(a, frame) for a in args]
            v = self.object_id(*vals[:2]) if name == 'OBJECT_ID' else \
                self.server.db_id(vals[0] if vals and vals[0] is not None else self.database)
            out.append('NULL' if v is None else str(v))
        elif name == 'FN_LISTEXTENDEDPROPERTY':  # (name, 'user', 'dbo', 'table', table, 'column' or NULL, column)
            a = [self.tr(x, frame, b) if x else 'NULL' for x in args] + ['NULL'] * 7
            out.append("(SELECT CASE WHEN col IS NULL THEN 'TABLE' ELSE 'COLUMN' END AS objtype, coalesce(col, tbl) AS objname, "
                       "name, value FROM \"__extprops\" WHERE (%s IS NULL OR name = %s) AND (%s IS NULL OR tbl = %s) AND "
                       "((%s IS NULL AND col IS NULL) OR (%s IS NOT NULL AND col IS NOT NULL AND (%s IS NULL OR col = %s))))"
                       % (a[0], a[0], a[4], a[4], a[5], a[5], a[6], a[6]))
        else:
            out.append('%s(%s)' % (parts[-1], ', '.join(self.tr(a, frame, b) for a in args)))
        return e + 1

    # -- result columns: T-SQL names and types from the select list and the tables of FROM
    def describe(self, toks, desc, rows):
        names = [d[0] for d in desc]
        try:
            cols = self.select_cols(toks)
        except (SqlError, sqlite3.Error, IndexError, ValueError):
            cols = None
        if cols is None or len(cols) != len(names):
            cols = [(n, None, True) for n in names]
        return [make_column(name, decl or infer_type(r[i] for r in rows), nullable)
                for i, (name, decl, nullable) in enumerate(cols)]

    def select_cols(self, toks):
        items, i = self.items(toks, 1)
        tables = self.from_tables(toks, i) if i < len(toks) and kw(toks[i]) == 'FROM' else []
        out = []
        for it in items:
            if len(it) == 1 and it[0].v == '*':
                out += [c for _, cols in tables for c in cols or []]
                if any(cols is None for _, cols in tables):
                    return None
            else:
                alias, expr = None, it
                if len(it) > 2 and kw(it[-2]) == 'AS':
                    alias, expr = it[-1].v, it[:-2]
                elif len(it) > 1 and it[-1].k in ('id', 'qid') and kw(it[-1]) not in ('END', 'NULL') and it[-2].k != 'op':
                    alias, expr = it[-1].v, it[:-1]   # sc.name [ColumnName]
                decl, nullable = self.expr_type(expr, tables)
                col = read_name(expr, 0)[0][-1] if expr[0].k in ('id', 'qid') and read_name(expr, 0)[1] == len(expr) else ''
                out.append((alias if alias is not None else col, decl, nullable))
        return out

    def items(self, toks, i):
        """The select list from toks[i]: ([item tokens], index of the clause after it)."""
        n = len(toks)
        while i < n and kw(toks[i]) in ('DISTINCT', 'TOP'):
            i = (match(toks, i + 1) + 1 if toks[i + 1].v == '(' else i + 2) if kw(toks[i]) == 'TOP' else i + 1
        d, j = 0, i
        while j < n and not (d == 0 and (kw(toks[j]) in CLAUSE or toks[j].v == ';')):
            d += {'(': 1, ')': -1}.get(toks[j].v, 0) if toks[j].k == 'op' else 0
            j += 1
        return split(toks[i:j]), j

    def from_tables(self, toks, i):
        tables, n, j = [], len(toks), i + 1
        while j < n and kw(toks[j]) not in ('WHERE', 'GROUP', 'ORDER', 'FOR') and toks[j].v != ';':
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
                if j + 1 < n and kw(toks[j]) == 'WITH' and toks[j + 1].v == '(':
                    j = match(toks, j + 1) + 1
                tables.append((name.lower(), cols))
                continue
            j += 1
        return tables

    def table_cols(self, view, alias, obj):
        if view:
            alias, obj = 'temp', view.replace('.', '_') + ('' if alias == 'main' else '_' + alias.strip('"'))
        return [(r[1], r[2], not r[3] and 'identity' not in r[2].lower())
                for r in self.con.execute('PRAGMA %s.table_info(%s)' % (alias, q(obj)))] or None

    def expr_type(self, expr, tables):
        t = expr[0]
        if t.k in ('id', 'qid'):
            parts, j = read_name(expr, 0)
            if j == len(expr) and len(parts) <= 2:
                for a, cols in tables:
                    if len(parts) == 1 or a == parts[0].lower():
                        c = next((c for c in cols or [] if c[0].lower() == parts[-1].lower()), None)
                        if c:
                            return c[1], c[2]
                return None, True
            if j < len(expr) and expr[j].v == '(' and match(expr, j) == len(expr) - 1:
                name, args = parts[-1].upper(), split(expr[j + 1:-1])
                if name in ('MAX', 'MIN') and args:
                    return self.expr_type(args[0], tables)[0], True
                if name == 'SUM' and args:
                    base = split_type(self.expr_type(args[0], tables)[0] or '')[0]
                    return ('int' if base in ('int', 'bit') else base or None), True
                return FUNC_TYPES.get(name), True
        return None, True

    # -- DDL
    def parse_table(self, toks):
        """CREATE TABLE tokens (T-SQL, or the SQLite text this engine wrote) -> Tbl."""
        parts, j = read_name(toks, 2)
        m = Tbl(parts[-1])
        e = match(toks, j)
        for item in split(toks[j + 1:e]):
            if kw(item[0]) in ('CONSTRAINT', 'PRIMARY'):
                self.table_constraint(m, item)
            else:
                self.coldef(m, item)
        return m

    def table_constraint(self, m, item):
        cname = item[1].v if kw(item[0]) == 'CONSTRAINT' else None
        rest = item[2:] if cname else item
        if rest and kw(rest[0]) == 'PRIMARY':
            p = next(i for i, t in enumerate(rest) if t.v == '(')
            self.add_key(m, cname, rest[p + 1:match(rest, p)])
        else:
            raise SqlError(156, "Incorrect syntax near the keyword '%s'." % (rest[0].v if rest else item[0].v))

    @staticmethod
    def add_key(m, cname, cols):
        if m.pk:
            raise SqlError(1779, "Table '%s' already has a primary key defined on it." % m.name)
        m.pk = (cname or 'PK__%s' % m.name, [t.v for t in cols if t.k in ('id', 'qid') and kw(t) not in ('ASC', 'DESC')])

    def coldef(self, m, item):
        c, j, n, cname = Col(item[0].v), 1, len(item), None
        if j < n and item[j].k in ('id', 'qid'):
            c.type, c.args, c.ident = split_type(item[j].v)
            j += 1
            if j < n and item[j].v == '(':
                e = match(item, j)
                c.args = ''.join(t.v for t in item[j + 1:e]).lower()
                j = e + 1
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
            elif k == 'PRIMARY':
                j += 1
                while j < n and kw(item[j]) in ('CLUSTERED', 'NONCLUSTERED', 'KEY'):
                    j += 1
                e = match(item, j) if j < n and item[j].v == '(' else j - 1
                self.add_key(m, cname, item[j + 1:e] if e >= j else item[:1])  # a key on its column, or a list
                j, cname = e + 1, None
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
            items.append(s)
        if m.pk:
            items.append('CONSTRAINT %s PRIMARY KEY (%s)' % (q(m.pk[0]), ', '.join(q(x) for x in m.pk[1])))
        return 'CREATE TABLE %s.%s (%s)' % (alias, q(name or m.name), ', '.join(items))

    def identity_trigger(self, alias, m):
        c = next((c for c in m.cols if c.ident), None)
        self.con.execute('DROP TRIGGER IF EXISTS %s.%s' % (alias, q('__id_' + m.name)))
        if not c:
            return self.con.execute('DELETE FROM %s."__identity" WHERE tbl=?' % alias, (m.name,))
        row = self.con.execute('SELECT last FROM %s."__identity" WHERE tbl=?' % alias, (m.name,)).fetchone()
        self.con.execute('INSERT OR REPLACE INTO %s."__identity" VALUES (?,?,?,?,?)' % alias,
                         (m.name, c.name, c.ident[0], c.ident[1], row[0] if row else None))
        t = sqlstr(m.name)
        self.con.execute('CREATE TRIGGER %s.%s AFTER INSERT ON %s FOR EACH ROW WHEN NEW.%s IS NULL BEGIN '
                         'UPDATE "__identity" SET last = CASE WHEN last IS NULL THEN seed ELSE last + inc END WHERE tbl = %s; '
                         'UPDATE %s SET %s = (SELECT last FROM "__identity" WHERE tbl = %s) WHERE rowid = NEW.rowid; END'
                         % (alias, q('__id_' + m.name), q(m.name), q(c.name), t, q(m.name), q(c.name), t))

    def create_table(self, toks, frame):
        _, alias, name = self.resolve(read_name(toks, 2)[0])
        if self.model(alias, name):
            raise SqlError(2714, "There is already an object named '%s' in the database." % name)
        m = self.parse_table(toks)
        self.run_sql(self.ddl(m, alias), {})
        self.identity_trigger(alias, m)
        frame.results.append(Done())

    def rebuild(self, alias, old, m):
        tmp = '__rebuild_' + m.name
        common = ', '.join(q(c.name) for c in m.cols if old.col(c.name))
        self.con.execute('SAVEPOINT rebuild')
        try:
            self.con.execute(self.ddl(m, alias, tmp))
            self.con.execute('INSERT INTO %s.%s (%s) SELECT %s FROM %s.%s' % (alias, q(tmp), common, common, alias, q(old.name)))
            self.con.execute('DROP TABLE %s.%s' % (alias, q(old.name)))
            self.con.execute('ALTER TABLE %s.%s RENAME TO %s' % (alias, q(tmp), q(m.name)))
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
        """ALTER TABLE T [WITH NOCHECK] ADD column or PRIMARY KEY constraint | ALTER COLUMN | DROP CONSTRAINT"""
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
                if kw(item[0]) in ('CONSTRAINT', 'PRIMARY'):
                    self.table_constraint(m, item)
                else:
                    self.coldef(m, item)
        elif k == 'ALTER' and kw(rest[0]) == 'COLUMN':
            c = m.col(rest[1].v)
            if c is None:
                raise SqlError(4924, "ALTER TABLE ALTER COLUMN failed because column '%s' does not exist in table '%s'." % (rest[1].v, name))
            tmp = Tbl(name)
            self.coldef(tmp, rest[1:])
            n = tmp.cols[0]
            c.type, c.args, c.notnull, c.bin = n.type, n.args, n.notnull, n.bin
        elif k == 'DROP' and kw(rest[0]) == 'CONSTRAINT':
            if not (m.pk and m.pk[0].lower() == rest[1].v.lower()):
                raise SqlError(3728, "'%s' is not a constraint." % rest[1].v)
            m.pk = None
        else:
            raise SqlError(156, "Incorrect syntax near the keyword '%s'." % toks[j].v)
        self.rebuild(alias, old, m)
        frame.results.append(Done())

    # -- procedures
    def create_proc(self, toks, frame, alter):
        parts, j = read_name(toks, 2)
        _, alias, name = self.resolve(parts)
        a = next(i for i in range(j, len(toks)) if kw(toks[i]) == 'AS')
        params = [[p[0].v.lower(), join_sql([t.v for t in p[1:]])] for p in split(toks[j:a]) if p]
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
        """a procedure called with positional arguments, e.g. sp_addextendedproperty 'key', 'x', ..."""
        parts, j = read_name(toks, 0)
        self.invoke(parts, [(None, self.scalar(a, frame)) for a in split(toks[j:]) if a], frame.results)

    def invoke(self, parts, args, results):
        """Runs a procedure of the catalog (or sp_addextendedproperty) with its (name or None, value) arguments."""
        name = parts[-1]
        if name.lower() == 'sp_addextendedproperty':
            return add_extprop(self, bind_args(name, EXTP, args))
        _, alias, obj = self.resolve(parts)
        row = self.con.execute('SELECT params, body FROM %s."__procs" WHERE name=?' % alias, (obj,)).fetchone()
        if row is None:
            raise SqlError(2812, "Could not find stored procedure '%s'." % name)
        params = json.loads(row[0])
        vals = bind_args(name, [p[0] for p in params], args)
        vars = {}
        for pname, typ in params:
            if pname not in vals:
                raise SqlError(201, "Procedure or function '%s' expects parameter '%s', which was not supplied." % (name, pname))
            base = split_type(typ)[0]
            vars[pname] = [base, bindval(to_py(base, vals[pname])) if base in TYPES else vals[pname]]
        self.run(parse_list(tokenize(row[1]), 0)[0], Frame(row[1], vars, results))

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
    for n, (pname, value) in enumerate(args):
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
             'COLLATION_CATALOG']
ISC_TYPES = ['nvarchar(128)'] * 4 + ['int', 'nvarchar(4000)', 'varchar(3)', 'nvarchar(128)', 'int', 'int', 'tinyint', 'smallint',
                                     'int', 'smallint'] + ['nvarchar(128)'] * 4
EXTP = ['@name', '@value', '@level0type', '@level0name', '@level1type', '@level1name', '@level2type', '@level2name']


def add_extprop(s, a):
    """sp_addextendedproperty on a table (level 1) or a column (level 2)"""
    name, tbl, col = a.get('@name'), a.get('@level1name'), a.get('@level2name') if a.get('@level2type') else None
    if s.con.execute('SELECT 1 FROM "__extprops" WHERE name=? AND tbl IS ? AND col IS ?', (name, tbl, col)).fetchone():
        raise SqlError(15233, "Property cannot be added. Property '%s' already exists for '%s'." % (name, col or tbl))
    s.con.execute('INSERT INTO "__extprops" VALUES (?,?,?,?)', (name, tbl, col, a.get('@value')))


XML_COLUMN = 'XML_F52E2B61-18A1-11d1-B105-00805F49916B'


def xml_text(v, attr=False):
    if isinstance(v, datetime.datetime):
        v = v.isoformat(timespec='milliseconds').replace('.000', '')
    return escape(str(int(v) if isinstance(v, bool) else v), {'"': '&quot;'} if attr else {})


def for_xml(cols, rows, opts):
    """FOR XML PATH ('name') [, ELEMENTS XSINIL] over the rows: an element per row, a column named "@x" as its
    attribute x, the others as its child elements (a NULL left out, or xsi:nil="true" under XSINIL); the text in
    the one column SQL Server names so (nvarchar(max) here, ntext there), in rows of 2033 characters."""
    if kw(opts[0]) != 'PATH':
        raise SqlError(102, "Incorrect syntax near '%s'." % opts[0].v)
    tag = opts[2].v if len(opts) > 2 and opts[1].v == '(' else 'row'
    nil = any(kw(t) == 'XSINIL' for t in opts)
    out = []
    for r in rows:
        attrs = ''.join(' %s="%s"' % (c.name[1:], xml_text(v, True)) for c, v in zip(cols, r)
                        if c.name.startswith('@') and v is not None)
        body = ''.join('<%s xsi:nil="true"/>' % c.name if v is None else '<%s>%s</%s>' % (c.name, xml_text(v), c.name)
                       for c, v in zip(cols, r) if not c.name.startswith('@') and (v is not None or nil))
        out.append('<%s%s%s>%s</%s>' % (tag, ' xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance"' if nil else '',
                                         attrs, body, tag))
    text = ''.join(out)
    return [Column(XML_COLUMN, 'nvarchar', -1)], [(text[i:i + 2033],) for i in range(0, len(text), 2033)]
