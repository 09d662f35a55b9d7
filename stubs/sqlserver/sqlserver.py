#!/usr/bin/env python3
"""Stand-in for the farm's DelPro SQL Server database, for tests and manual runs.

A small TDS 7.4 server (the wire protocol of Microsoft SQL Server) that runs the
statements it receives on SQLite, enough for System.Data.SqlClient (as shipped
with Mono) to run the DelPro queries of the ELVALIX client service and the
tests' own statements:

  * PRELOGIN answered with ENCRYPTION = NOT_SUP (the session stays clear text),
    LOGIN7 accepted for any user and password;
  * SQL batches and RPC sp_executesql (statements separated by ';'), results as
    COLMETADATA/ROW/DONE, errors as ERROR tokens (SqlException on the client);
  * the T-SQL SQLite lacks: DATEDIFF(second, a, b), CONVERT(INT, x), AVG of
    integers giving an integer; Limit is quoted as a column name;
  * result columns typed as SQL Server would type them: by the values (the
    declared BIT, UNIQUEIDENTIFIER and DATETIME columns are read back as such)
    and, for expressions, by the types of the columns they use.

Dates are stored as text 'YYYY-MM-DD HH:MM:SS.fff' (local time, like DelPro).
All connections share one SQLite database, one statement batch at a time.

Usage: python3 sqlserver.py [--port 1433] [--sample FILE]   (schema.sql beside it is run first)

Python 3 standard library only.
"""

import argparse
import datetime
import os
import re
import socketserver
import sqlite3
import struct
import sys
import threading
import uuid

HERE = os.path.dirname(os.path.abspath(__file__))

# packet types
PKT_SQLBATCH = 0x01
PKT_RPC = 0x03
PKT_REPLY = 0x04
PKT_LOGIN7 = 0x10
PKT_PRELOGIN = 0x12
ST_EOM = 0x01

# tokens
TOK_COLMETADATA = 0x81
TOK_ERROR = 0xAA
TOK_LOGINACK = 0xAD
TOK_ROW = 0xD1
TOK_ENVCHANGE = 0xE3
TOK_RETURNSTATUS = 0x79
TOK_DONE = 0xFD
TOK_DONEPROC = 0xFE
TOK_DONEINPROC = 0xFF

DONE_FINAL = 0x00
DONE_MORE = 0x01
DONE_ERROR = 0x02
DONE_COUNT = 0x10

CMD_SELECT = 0xC1
CMD_COUNTS = {'INSERT': 0xC3, 'DELETE': 0xC4, 'UPDATE': 0xC5}

ENV_DATABASE = 1
ENV_LANGUAGE = 2
ENV_PACKETSIZE = 4
ENV_COLLATION = 7

# SQL_Latin1_General_CP1_CI_AS (LCID 0x0409, CI/AS flags, sort id 52)
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
SERVER_VERSION = bytes([15, 0, 0x07, 0xD0])     # SQL Server 2019 (15.0.2000)
TDS74 = bytes([0x74, 0x00, 0x00, 0x04])

# data types
T_GUID = 0x24
T_INTN = 0x26
T_DATETIME2N = 0x2A
T_BITN = 0x68
T_FLTN = 0x6D
T_DATETIMN = 0x6F
T_NVARCHAR = 0xE7

EPOCH_1900 = datetime.datetime(1900, 1, 1)


class ProtocolError(Exception):
    pass


class SqlError(Exception):
    """An error reported to the client as an ERROR token."""

    def __init__(self, message, number=50000):
        Exception.__init__(self, message)
        self.number = number


# --------------------------------------------------------------------------
# dates
# --------------------------------------------------------------------------

def parse_dt(value):
    """datetime from a stored value (text), None when it is not a date."""
    if isinstance(value, bytes):
        value = value.decode('utf-8', 'replace')
    try:
        return datetime.datetime.fromisoformat(str(value).strip())
    except ValueError:
        return None


def fmt_dt(dt):
    """The text form dates are stored in: 'YYYY-MM-DD HH:MM:SS.fff'."""
    return dt.strftime('%Y-%m-%d %H:%M:%S.') + '%03d' % (dt.microsecond // 1000)


def enc_datetime(dt):
    """DATETIME: days since 1900-01-01 and 1/300 s since midnight."""
    days = (dt.date() - EPOCH_1900.date()).days
    seconds = dt.hour * 3600 + dt.minute * 60 + dt.second + dt.microsecond / 1e6
    ticks = int(round(seconds * 300))
    if ticks >= 300 * 86400:
        days += 1
        ticks -= 300 * 86400
    return struct.pack('<iI', days, ticks)


def dec_datetime(raw):
    days, ticks = struct.unpack('<iI', raw)
    return EPOCH_1900 + datetime.timedelta(days=days, milliseconds=int(ticks * 10 / 3 + 0.5))


# --------------------------------------------------------------------------
# T-SQL functions SQLite lacks
# --------------------------------------------------------------------------

def fn_datediff(unit, start, end):
    """DATEDIFF(second, start, end): the second boundaries crossed."""
    if unit.lower() not in ('second', 'ss', 's'):
        raise ValueError('DATEDIFF: only the second unit is supported')
    if start is None or end is None:
        return None
    start, end = parse_dt(start), parse_dt(end)
    if start is None or end is None:
        raise ValueError('DATEDIFF: not a date')
    return int((end.replace(microsecond=0) - start.replace(microsecond=0)).total_seconds())


class TsqlAvg:
    """AVG as SQL Server computes it: integer inputs give an integer
    (truncated toward zero), any real input gives a real."""

    def __init__(self):
        self.total = 0
        self.count = 0

    def step(self, value):
        if value is not None:
            self.total += value
            self.count += 1

    def finalize(self):
        if self.count == 0:
            return None
        if isinstance(self.total, int):
            quotient = abs(self.total) // self.count
            return quotient if self.total >= 0 else -quotient
        return self.total / self.count


def conv_bit(raw):
    return bool(float(raw))


def conv_guid(raw):
    text = raw.decode('utf-8', 'replace')
    try:
        return uuid.UUID(text.strip().strip('{}'))
    except ValueError:
        return text


def conv_datetime(raw):
    dt = parse_dt(raw)
    return dt if dt is not None else raw.decode('utf-8', 'replace')


sqlite3.register_converter('BIT', conv_bit)
sqlite3.register_converter('UNIQUEIDENTIFIER', conv_guid)
sqlite3.register_converter('DATETIME', conv_datetime)


# --------------------------------------------------------------------------
# T-SQL tokens, statements and translation to SQLite
# --------------------------------------------------------------------------

TOKEN_RE = re.compile(r"""
 (?P<ws>\s+)
|(?P<str>'(?:[^']|'')*')
|(?P<qid>"(?:[^"]|"")*"|\[(?:[^\]]|\]\])*\])
|(?P<num>(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?)
|(?P<var>@[A-Za-z_]\w*)
|(?P<word>[A-Za-z_]\w*)
|(?P<op><=|>=|<>|!=|[^\s])
""", re.X)


class Tok(object):
    __slots__ = ('kind', 'text')

    def __init__(self, kind, text):
        self.kind = kind
        self.text = text

    @property
    def up(self):
        return self.text.upper() if self.kind == 'word' else self.text

    def is_op(self, text):
        return self.kind == 'op' and self.text == text


def tokenize(sql):
    out = []
    pos = 0
    while pos < len(sql):
        m = TOKEN_RE.match(sql, pos)
        if not m:   # an unterminated quote: keep the rest as is, SQLite reports it
            out.append(Tok('op', sql[pos:]))
            break
        out.append(Tok(m.lastgroup, m.group()))
        pos = m.end()
    return out


def significant(tokens):
    return [t for t in tokens if t.kind != 'ws']


def split_statements(tokens):
    """The statements of a batch, separated by ';'."""
    statements = [[]]
    for t in tokens:
        if t.is_op(';'):
            statements.append([])
        else:
            statements[-1].append(t)
    return [s for s in statements if significant(s)]


def find_close(tokens, i):
    """Index of the ')' matching the '(' at i."""
    depth = 0
    for j in range(i, len(tokens)):
        if tokens[j].is_op('('):
            depth += 1
        elif tokens[j].is_op(')'):
            depth -= 1
            if depth == 0:
                return j
    return -1


def split_top(tokens, sep=','):
    """Split a token list at the separators outside parentheses."""
    parts = [[]]
    depth = 0
    for t in tokens:
        if t.is_op('('):
            depth += 1
        elif t.is_op(')'):
            depth -= 1
        elif depth == 0 and t.is_op(sep):
            parts.append([])
            continue
        parts[-1].append(t)
    return parts


def next_significant(tokens, i):
    while i < len(tokens) and tokens[i].kind == 'ws':
        i += 1
    return i


def param_key(name):
    """'@Device0' -> 'device0' (SQL Server parameter names ignore case)."""
    return name.lstrip('@').lower()


def sqlite_type(type_tokens):
    kind = decl_kind(''.join(t.text for t in type_tokens))
    return {'int': 'INTEGER', 'bigint': 'INTEGER', 'bit': 'INTEGER', 'float': 'REAL'}.get(kind, 'TEXT')


def translate(tokens):
    """T-SQL tokens -> SQLite text."""
    out = []
    last = None    # the last significant token written
    i = 0
    while i < len(tokens):
        t = tokens[i]
        j = next_significant(tokens, i + 1)
        is_call = j < len(tokens) and tokens[j].is_op('(')
        up = t.up
        if t.kind == 'var':
            out.append(':' + param_key(t.text))
        elif t.kind == 'word' and up == 'CONVERT' and is_call:
            # CONVERT(type, x) -> CAST(x AS type)
            close = find_close(tokens, j)
            if close < 0:
                raise ValueError('CONVERT without its closing parenthesis')
            type_tokens, value = split_top(tokens[j + 1:close])
            out.append('CAST(%s AS %s)' % (translate(value), sqlite_type(type_tokens)))
            i = close
        elif t.kind == 'word' and up == 'DATEDIFF' and is_call:
            # DATEDIFF(second, ...) -> DATEDIFF('second', ...)
            unit = next_significant(tokens, j + 1)
            out.append("DATEDIFF('%s'" % tokens[unit].text)
            i = unit
        elif t.kind == 'word' and up == 'AVG' and is_call:
            out.append('TSQL_AVG')
        elif t.kind == 'word' and not is_call and (up == 'LIMIT' or (last is not None and last.is_op('.'))):
            # an identifier in T-SQL (Timer.Limit, Limit): quoted for SQLite
            out.append('"%s"' % t.text)
        else:
            out.append(t.text)
        if t.kind != 'ws':
            last = t
        i += 1
    return ''.join(out)


# --------------------------------------------------------------------------
# types of result columns (what SQL Server would declare)
# --------------------------------------------------------------------------

RANK = {'guid': 1, 'text': 2, 'bit': 3, 'int': 4, 'bigint': 5, 'float': 6, 'datetime': 7}


def decl_kind(decl):
    d = (decl or '').strip().upper()
    if 'UNIQUEIDENTIFIER' in d:
        return 'guid'
    if d.startswith('BIT'):
        return 'bit'
    if 'BIGINT' in d:
        return 'bigint'
    if 'INT' in d:
        return 'int'
    if 'CHAR' in d or 'TEXT' in d:
        return 'text'
    if 'FLOA' in d or 'REAL' in d or 'DOUB' in d:
        return 'float'
    if 'DATE' in d:
        return 'datetime'
    return None


def combine(kinds):
    kinds = [k for k in kinds if k]
    return max(kinds, key=lambda k: RANK[k]) if kinds else None


SELECT_END = {'FROM', 'WHERE', 'GROUP', 'ORDER', 'UNION', 'HAVING'}
FROM_END = {'WHERE', 'GROUP', 'ORDER', 'UNION', 'HAVING'}
NOT_ALIAS = {'ON', 'JOIN', 'INNER', 'LEFT', 'RIGHT', 'FULL', 'CROSS', 'OUTER', 'WHERE', 'GROUP', 'ORDER',
             'HAVING', 'UNION', 'END', 'NULL', 'AND', 'OR', 'NOT', 'THEN', 'ELSE', 'WHEN', 'CASE', 'AS', 'FROM'}
INT_FUNCS = {'COUNT', 'DATEDIFF'}
SAME_FUNCS = {'SUM', 'AVG', 'MIN', 'MAX'}


class Inference(object):
    """The kinds of the columns of a SELECT, from the tables' declared types."""

    def __init__(self, db, param_kinds):
        self.db = db
        self.param_kinds = param_kinds
        self.sources = []   # (alias upper, table)

    def select_kinds(self, tokens):
        toks = significant(tokens)
        if not toks or toks[0].up != 'SELECT':
            return None
        start = 1
        if start < len(toks) and toks[start].up == 'DISTINCT':
            start += 1
        end = start
        depth = 0
        while end < len(toks):
            t = toks[end]
            if t.is_op('('):
                depth += 1
            elif t.is_op(')'):
                depth -= 1
            elif depth == 0 and t.up in SELECT_END:
                break
            end += 1
        if end < len(toks) and toks[end].up == 'FROM':
            self.parse_from(toks, end + 1)
        return [self.etype(strip_alias(item)) for item in split_top(toks[start:end])]

    def parse_from(self, toks, i):
        expect_table = True
        depth = 0
        while i < len(toks):
            t = toks[i]
            i += 1
            if t.is_op('('):
                depth += 1
            elif t.is_op(')'):
                depth -= 1
            elif depth > 0:
                continue
            elif t.up in FROM_END:
                return
            elif t.is_op(',') or t.up == 'JOIN':
                expect_table = True
            elif expect_table and t.kind in ('word', 'qid'):
                table = t.text.strip('[]"')
                alias = table
                if i < len(toks) and toks[i].up == 'AS':
                    i += 1
                if i < len(toks) and toks[i].kind in ('word', 'qid') and toks[i].up not in NOT_ALIAS:
                    alias = toks[i].text.strip('[]"')
                    i += 1
                self.sources.append((alias.upper(), table))
                expect_table = False

    def column(self, qualifier, name):
        name = name.strip('[]"').upper()
        for alias, table in self.sources:
            if qualifier is not None and qualifier.strip('[]"').upper() not in (alias, table.upper()):
                continue
            columns = self.db.table_columns(table)
            if columns and name in columns:
                return decl_kind(columns[name])
        return None

    def etype(self, e):
        while len(e) >= 2 and e[0].is_op('(') and find_close(e, 0) == len(e) - 1:
            e = e[1:-1]
        if not e:
            return None
        # arithmetic outside parentheses and CASE
        parts = [[]]
        depth = 0
        for t in e:
            if t.is_op('(') or t.up == 'CASE':
                depth += 1
            elif t.is_op(')') or t.up == 'END':
                depth -= 1
            elif depth == 0 and t.kind == 'op' and t.text in ('+', '-', '*', '/') and parts[-1]:
                parts.append([])
                continue
            parts[-1].append(t)
        if len(parts) > 1:
            return combine([self.etype(p) for p in parts])
        first = e[0]
        if first.up == 'CASE' and e[-1].up == 'END':
            return self.case_type(e)
        if len(e) >= 3 and first.kind == 'word' and e[1].is_op('(') and find_close(e, 1) == len(e) - 1:
            return self.func_type(first.up, e[2:-1])
        if len(e) == 1:
            if first.kind == 'num':
                return 'float' if '.' in first.text or 'e' in first.text.lower() else 'int'
            if first.kind == 'str':
                return 'text'
            if first.kind == 'var':
                return self.param_kinds.get(param_key(first.text))
            if first.kind in ('word', 'qid') and first.up != 'NULL':
                return self.column(None, first.text)
            return None
        if len(e) == 3 and e[1].is_op('.'):
            return self.column(e[0].text, e[2].text)
        return None

    def case_type(self, e):
        """The combined kind of the THEN and ELSE results."""
        results = []
        current = None
        depth = 0
        for t in e[1:-1]:
            if t.is_op('(') or t.up == 'CASE':
                depth += 1
            elif t.is_op(')') or t.up == 'END':
                depth -= 1
            elif depth == 0 and t.up in ('WHEN', 'THEN', 'ELSE'):
                if current is not None:
                    results.append(current)
                current = [] if t.up in ('THEN', 'ELSE') else None
                continue
            if current is not None:
                current.append(t)
        if current is not None:
            results.append(current)
        return combine([self.etype(r) for r in results])

    def func_type(self, name, args):
        parts = split_top(args)
        if name in INT_FUNCS:
            return 'int'
        if name in SAME_FUNCS:
            first = parts[0]
            if first and first[0].up == 'DISTINCT':
                first = first[1:]
            return self.etype(first)
        if name == 'CONVERT':
            return decl_kind(''.join(t.text for t in parts[0]))
        return None


def strip_alias(item):
    """A select item without its 'AS alias'."""
    if len(item) >= 3 and item[-2].up == 'AS':
        return item[:-2]
    return item


# --------------------------------------------------------------------------
# result encoding
# --------------------------------------------------------------------------

def value_kind(v):
    if isinstance(v, bool):
        return 'bit'
    if isinstance(v, int):
        return 'int'
    if isinstance(v, float):
        return 'float'
    if isinstance(v, uuid.UUID):
        return 'guid'
    if isinstance(v, datetime.datetime):
        return 'datetime'
    return 'text'


def column_kind(values, inferred):
    """The kind of a result column from its non-null values and the inferred kind."""
    kinds = set(value_kind(v) for v in values)
    if not kinds:
        return inferred or 'int'
    if kinds <= {'int', 'float'}:
        if 'float' in kinds or inferred == 'float':
            return 'float'
        if inferred == 'bigint' or any(not -2 ** 31 <= v < 2 ** 31 for v in values):
            return 'bigint'
        return 'int'
    if len(kinds) == 1:
        return kinds.pop()
    return 'text'


def text_of(v):
    if isinstance(v, bool):
        return '1' if v else '0'
    if isinstance(v, uuid.UUID):
        return str(v).upper()
    if isinstance(v, datetime.datetime):
        return fmt_dt(v)
    return str(v)


def b_varchar(s):
    b = s.encode('utf-16-le')
    return bytes([len(b) // 2]) + b


def us_varchar(s):
    b = s.encode('utf-16-le')
    return struct.pack('<H', len(b) // 2) + b


COLUMN_TYPES = {'int': bytes([T_INTN, 4]), 'bigint': bytes([T_INTN, 8]), 'float': bytes([T_FLTN, 8]),
                'bit': bytes([T_BITN, 1]), 'guid': bytes([T_GUID, 16]), 'datetime': bytes([T_DATETIMN, 8])}


def encode_result(names, rows, inferred):
    kinds = []
    for c in range(len(names)):
        values = [r[c] for r in rows if r[c] is not None]
        kinds.append(column_kind(values, inferred[c] if inferred else None))

    out = bytearray([TOK_COLMETADATA]) + struct.pack('<H', len(names))
    for name, kind in zip(names, kinds):
        out += struct.pack('<IH', 0, 0x0001)   # user type, flags: nullable
        if kind == 'text':
            out += bytes([T_NVARCHAR]) + struct.pack('<H', 8000) + COLLATION
        else:
            out += COLUMN_TYPES[kind]
        out += b_varchar(name[:128])

    for r in rows:
        out.append(TOK_ROW)
        for v, kind in zip(r, kinds):
            if kind == 'text':
                if v is None:
                    out += b'\xff' * 2
                    continue
                b = text_of(v).encode('utf-16-le')
                out += struct.pack('<H', len(b)) + b
            elif v is None:
                out.append(0)
            elif kind == 'int':
                out += b'\x04' + struct.pack('<i', int(v))
            elif kind == 'bigint':
                out += b'\x08' + struct.pack('<q', int(v))
            elif kind == 'float':
                out += b'\x08' + struct.pack('<d', float(v))
            elif kind == 'bit':
                out += b'\x01' + (b'\x01' if v else b'\x00')
            elif kind == 'guid':
                out += b'\x10' + v.bytes_le
            elif kind == 'datetime':
                out += b'\x08' + enc_datetime(v)
    return bytes(out)


def tok_done(token, status, curcmd=0, count=0):
    return struct.pack('<BHHQ', token, status, curcmd, count)


def tok_error(message, number=50000):
    body = struct.pack('<iBB', number, 1, 16) + us_varchar(message[:4000]) + \
        b_varchar('DELPRO') + b_varchar('') + struct.pack('<i', 1)
    return bytes([TOK_ERROR]) + struct.pack('<H', len(body)) + body


def tok_envchange(typ, new, old):
    body = bytes([typ]) + new + old
    return bytes([TOK_ENVCHANGE]) + struct.pack('<H', len(body)) + body


def sqlite_error(e):
    """An SQLite error as the SQL Server error the client would get."""
    message = str(e)
    if 'no such table' in message:
        return SqlError("Invalid object name. (%s)" % message, 208)
    if 'no such column' in message:
        return SqlError("Invalid column name. (%s)" % message, 207)
    if 'syntax error' in message:
        return SqlError('Incorrect syntax. (%s)' % message, 102)
    return SqlError(message)


# --------------------------------------------------------------------------
# the shared database
# --------------------------------------------------------------------------

class Database(object):
    def __init__(self, path):
        self.conn = sqlite3.connect(path, check_same_thread=False, isolation_level=None,
                                    detect_types=sqlite3.PARSE_DECLTYPES)
        self.conn.create_function('DATEDIFF', 3, fn_datediff)
        self.conn.create_aggregate('TSQL_AVG', 1, TsqlAvg)
        self.lock = threading.Lock()
        self.columns = {}

    def load_file(self, path):
        with open(path, encoding='utf-8') as f:
            self.conn.executescript(f.read())

    def table_columns(self, table):
        """{COLUMN NAME: declared type} of a table, None when there is no such table."""
        key = table.upper()
        if key not in self.columns:
            rows = self.conn.execute('PRAGMA table_info("%s")' % table.replace('"', '""')).fetchall()
            self.columns[key] = {row[1].upper(): row[2] for row in rows} or None
        return self.columns[key]


DB = None


# --------------------------------------------------------------------------
# reading requests
# --------------------------------------------------------------------------

class Reader(object):
    def __init__(self, data):
        self.d = data
        self.p = 0

    def take(self, n):
        if self.p + n > len(self.d):
            raise ProtocolError('message truncated')
        b = self.d[self.p:self.p + n]
        self.p += n
        return b

    def u8(self):
        return self.take(1)[0]

    def u16(self):
        return struct.unpack('<H', self.take(2))[0]

    def b_varchar(self):
        return self.take(2 * self.u8()).decode('utf-16-le')

    def skip_all_headers(self):
        total = struct.unpack('<I', self.d[self.p:self.p + 4])[0]
        self.p += total


def read_param(r):
    """One RPC parameter: (name, value, kind for the result types)."""
    name = r.b_varchar()
    r.u8()   # status
    t = r.u8()
    if t in (T_INTN, T_BITN, T_FLTN, T_DATETIMN):
        size = r.u8()
        raw = r.take(r.u8())
        if not raw:
            value = None
        elif t == T_FLTN and len(raw) == 8:
            value = struct.unpack('<d', raw)[0]
        elif t == T_DATETIMN and len(raw) == 8:
            value = fmt_dt(dec_datetime(raw))
        elif t in (T_INTN, T_BITN):
            value = int.from_bytes(raw, 'little', signed=True)
        else:
            raise SqlError('Parameter %s: size %d of type 0x%02X is not supported by the stand-in.'
                           % (name, len(raw), t), 8016)
        kind = {T_BITN: 'bit', T_FLTN: 'float', T_DATETIMN: 'datetime'}.get(t, 'bigint' if size == 8 else 'int')
        return name, value, kind
    if t == T_DATETIME2N:
        scale = r.u8()
        raw = r.take(r.u8())
        if not raw:
            return name, None, 'datetime'
        days = int.from_bytes(raw[-3:], 'little')
        ticks = int.from_bytes(raw[:-3], 'little')
        value = datetime.datetime(1, 1, 1) + datetime.timedelta(days=days, microseconds=ticks * 10 ** 6 // 10 ** scale)
        return name, fmt_dt(value), 'datetime'
    if t == T_NVARCHAR:
        r.u16()     # max length
        r.take(5)   # collation
        length = r.u16()
        raw = None if length == 0xFFFF else r.take(length)
        return name, None if raw is None else raw.decode('utf-16-le'), 'text'
    raise SqlError('Parameter %s: data type 0x%02X is not supported by the stand-in.' % (name, t), 8016)


# --------------------------------------------------------------------------
# a client session
# --------------------------------------------------------------------------

class Session(socketserver.BaseRequestHandler):
    def setup(self):
        self.packet_size = 4096
        self.database = 'DelPro'

    def recv_exact(self, n):
        buf = bytearray()
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                return None
            buf += chunk
        return bytes(buf)

    def read_message(self):
        """(packet type, data) of the next message, None when the client left."""
        data = bytearray()
        while True:
            header = self.recv_exact(8)
            if header is None:
                return None
            ptype, status, length = struct.unpack('>BBH', header[:4])
            body = self.recv_exact(length - 8)
            if body is None:
                return None
            data += body
            if status & ST_EOM:
                return ptype, bytes(data)

    def send_message(self, payload):
        size = self.packet_size - 8
        packets = []
        for number, pos in enumerate(range(0, max(len(payload), 1), size), 1):
            part = payload[pos:pos + size]
            status = ST_EOM if pos + size >= len(payload) else 0
            packets.append(struct.pack('>BBHHBB', PKT_REPLY, status, len(part) + 8, 0, number % 256, 0) + part)
        self.request.sendall(b''.join(packets))

    def handle(self):
        try:
            while True:
                message = self.read_message()
                if message is None:
                    break
                ptype, data = message
                if ptype == PKT_PRELOGIN:
                    self.send_message(self.prelogin())
                elif ptype == PKT_LOGIN7:
                    self.send_message(self.login(data))
                elif ptype == PKT_SQLBATCH:
                    self.send_message(self.sql_batch(data))
                elif ptype == PKT_RPC:
                    self.send_message(self.rpc(data))
                else:
                    self.send_message(tok_error('Packet type 0x%02X is not supported by the stand-in.' % ptype)
                                      + tok_done(TOK_DONE, DONE_ERROR))
        except (OSError, ProtocolError):
            pass

    def prelogin(self):
        options = [(0, SERVER_VERSION + b'\x00\x00'),   # VERSION
                   (1, b'\x02')]                       # ENCRYPTION: NOT_SUP
        head = bytearray()
        body = bytearray()
        offset = len(options) * 5 + 1
        for option, value in options:
            head += struct.pack('>BHH', option, offset + len(body), len(value))
            body += value
        head.append(0xFF)
        return bytes(head + body)

    def login(self, data):
        packet_size = struct.unpack('<I', data[8:12])[0]
        if 512 <= packet_size <= 32767:
            self.packet_size = packet_size
        offset, length = struct.unpack('<HH', data[68:72])   # the database asked for
        if length:
            self.database = data[offset:offset + 2 * length].decode('utf-16-le')
        ack = bytes([1]) + TDS74 + b_varchar('Microsoft SQL Server') + SERVER_VERSION
        out = bytearray()
        out += tok_envchange(ENV_DATABASE, b_varchar(self.database), b_varchar('master'))
        out += tok_envchange(ENV_COLLATION, bytes([5]) + COLLATION, b'\x00')
        out += tok_envchange(ENV_LANGUAGE, b_varchar('us_english'), b_varchar(''))
        out += bytes([TOK_LOGINACK]) + struct.pack('<H', len(ack)) + ack
        size = b_varchar(str(self.packet_size))
        out += tok_envchange(ENV_PACKETSIZE, size, size)
        out += tok_done(TOK_DONE, DONE_FINAL)
        return bytes(out)

    def sql_batch(self, data):
        r = Reader(data)
        r.skip_all_headers()
        text = data[r.p:].decode('utf-16-le')
        out, _ = self.run_sql(text, {}, {}, TOK_DONE)
        return out or tok_done(TOK_DONE, DONE_FINAL)

    def rpc(self, data):
        """RPC sp_executesql (proc id 10): statement, declarations, then the values."""
        r = Reader(data)
        r.skip_all_headers()
        try:
            if r.u16() != 0xFFFF or r.u16() != 10:
                raise SqlError('Only sp_executesql is supported by the stand-in.', 2812)
            r.u16()   # option flags
            params = []
            while r.p < len(r.d):
                params.append(read_param(r))
        except SqlError as e:
            return tok_error(str(e), e.number) + tok_done(TOK_DONEPROC, DONE_ERROR)
        values = {param_key(name): value for name, value, _ in params[2:]}
        kinds = {param_key(name): kind for name, _, kind in params[2:]}
        out, ok = self.run_sql(params[0][1] if params else '', values, kinds, TOK_DONEINPROC)
        return out + struct.pack('<Bi', TOK_RETURNSTATUS, 0 if ok else 1) + \
            tok_done(TOK_DONEPROC, DONE_FINAL if ok else DONE_ERROR)

    def run_sql(self, text, values, kinds, done_token):
        """Run the statements of a batch, up to the first error; (tokens, ok).
        In an RPC every DONEINPROC says more (the DONEPROC follows)."""
        in_rpc = done_token == TOK_DONEINPROC
        statements = split_statements(tokenize(text))
        out = bytearray()
        with DB.lock:
            for index, statement in enumerate(statements):
                more = DONE_MORE if in_rpc or index < len(statements) - 1 else 0
                try:
                    out += self.execute(statement, values, kinds, done_token, more)
                except SqlError as e:
                    out += tok_error(str(e), e.number)
                    out += tok_done(done_token, DONE_ERROR | (DONE_MORE if in_rpc else 0))
                    return bytes(out), False
        return bytes(out), True

    def execute(self, statement, values, kinds, done_token, more):
        """One statement: its result set (if any) and its DONE token."""
        first = significant(statement)[0].up
        try:
            cursor = DB.conn.execute(translate(statement), values)
            if cursor.description is not None:
                rows = cursor.fetchall()
                names = [d[0] for d in cursor.description]
                inferred = Inference(DB, kinds).select_kinds(statement)
                if inferred is not None and len(inferred) != len(names):
                    inferred = None
                return encode_result(names, rows, inferred) + \
                    tok_done(done_token, more | DONE_COUNT, CMD_SELECT, len(rows))
        except sqlite3.Error as e:
            raise sqlite_error(e)
        except Exception as e:   # what the translation or the functions refuse
            raise SqlError('%s: %s' % (type(e).__name__, e))
        if first in ('CREATE', 'DROP', 'ALTER'):
            DB.columns.clear()
        if first in CMD_COUNTS:
            return tok_done(done_token, more | DONE_COUNT, CMD_COUNTS[first], max(cursor.rowcount, 0))
        return tok_done(done_token, more)


# --------------------------------------------------------------------------
# main
# --------------------------------------------------------------------------

class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    global DB
    ap = argparse.ArgumentParser(description="Stand-in for the farm's DelPro SQL Server (TDS 7.4 on SQLite).")
    ap.add_argument('--port', type=int, default=1433, help='TCP port on 127.0.0.1 (default 1433)')
    ap.add_argument('--sample', help='SQL run after schema.sql (e.g. sample.sql)')
    args = ap.parse_args()

    DB = Database(':memory:')
    DB.load_file(os.path.join(HERE, 'schema.sql'))
    if args.sample:
        DB.load_file(args.sample)

    server = Server(('127.0.0.1', args.port), Session)
    sys.stderr.write('sqlserver: DelPro stand-in listening on 127.0.0.1:%d\n' % args.port)
    sys.stderr.flush()
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    return 0


if __name__ == '__main__':
    sys.exit(main())
