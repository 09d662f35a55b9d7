#!/usr/bin/env python3
"""Stand-in for the farm's DelPro SQL Server database, for tests and manual runs.

A small TDS 7.4 server (the wire protocol of Microsoft SQL Server) that runs the
statements it receives on SQLite.  It is enough for System.Data.SqlClient
(Microsoft's managed client, as shipped with Mono and .NET Framework) to open a
connection, run the DelPro queries of the ELVALIX client service, and write
rows of its own:

  * PRELOGIN answered with ENCRYPTION = NOT_SUP (the session stays clear text),
    LOGIN7 accepted for any user and password;
  * SQL batches (one or more statements separated by ';' or GO lines) and RPC
    sp_executesql (parameterised commands), results as COLMETADATA/ROW/DONE,
    errors as ERROR tokens (SqlException on the client), attention, and
    transaction-manager requests (BeginTransaction/Commit/Rollback);
  * the T-SQL the queries use is translated for SQLite: DATEDIFF/DATEADD/
    DATEPART, CONVERT(type, x), AVG of integers giving an integer, ISNULL,
    TOP n, N'...', @@IDENTITY/SCOPE_IDENTITY(), GETDATE(), dbo. prefixes,
    WITH (NOLOCK);
  * result columns are typed the way SQL Server would type them: by the
    declared type of the table column (INT, BIT, FLOAT, NVARCHAR,
    UNIQUEIDENTIFIER, DATETIME, ...), by a small type inference for
    expressions (CASE, SUM, COUNT, CONVERT, ...), else by the values.

Dates are stored as text 'YYYY-MM-DD HH:MM:SS.fff' (local time, like DelPro);
date parameters are converted to that text, DATETIME columns are sent back as
DATETIME.  All connections share one database (one SQLite connection guarded
by a lock; a session inside a transaction holds the lock until it commits or
rolls back, other sessions wait, like SQL Server's blocking).

Usage:
  python3 sqlserver.py [--host 127.0.0.1] [--port 1433] [--db FILE]
                       [--schema FILE | --no-schema] [--sample FILE]
                       [--database DelPro] [--lock-timeout 25] [--verbose]

Limits: statements of a batch need ';' (or GO lines) between them; no
T-SQL variables, procedures, temp #tables, string '+', OUTPUT parameters,
MARS or encryption; a rollback undoes the session's own transaction only
(others wait for it); LIKE has no [a-z] classes; dates are compared as text,
so rows written with other date formats compare wrongly.

Python 3 standard library only.
"""

import argparse
import datetime
import os
import re
import signal
import socket
import socketserver
import sqlite3
import struct
import sys
import threading
import time
import uuid

HERE = os.path.dirname(os.path.abspath(__file__))

# --------------------------------------------------------------------------
# TDS constants
# --------------------------------------------------------------------------

PKT_SQLBATCH = 0x01
PKT_RPC = 0x03
PKT_REPLY = 0x04
PKT_ATTENTION = 0x06
PKT_BULKLOAD = 0x07
PKT_TRANSMGR = 0x0E
PKT_LOGIN7 = 0x10
PKT_SSPI = 0x11
PKT_PRELOGIN = 0x12

ST_EOM = 0x01
ST_RESETCONNECTION = 0x08
ST_RESETCONNECTIONSKIPTRAN = 0x10

TOK_COLMETADATA = 0x81
TOK_ERROR = 0xAA
TOK_INFO = 0xAB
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
DONE_ATTN = 0x20

CMD_SELECT = 0xC1
CMD_INSERT = 0xC3
CMD_DELETE = 0xC4
CMD_UPDATE = 0xC5

ENV_DATABASE = 1
ENV_LANGUAGE = 2
ENV_PACKETSIZE = 4
ENV_COLLATION = 7
ENV_BEGINTRAN = 8
ENV_COMMITTRAN = 9
ENV_ROLLBACKTRAN = 10

# SQL_Latin1_General_CP1_CI_AS (LCID 0x0409, CI/AS flags, sort id 52)
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
SERVER_NAME = 'DELPRO'
SERVER_VERSION = (15, 0, 2000)          # reported as SQL Server 2019
TDS74 = bytes([0x74, 0x00, 0x00, 0x04])

# data types
T_NULL = 0x1F
T_INT1 = 0x30
T_BIT = 0x32
T_INT2 = 0x34
T_INT4 = 0x38
T_DATETIM4 = 0x3A
T_FLT4 = 0x3B
T_MONEY = 0x3C
T_DATETIME = 0x3D
T_FLT8 = 0x3E
T_MONEY4 = 0x7A
T_INT8 = 0x7F
T_GUID = 0x24
T_INTN = 0x26
T_DECIMAL = 0x37
T_NUMERIC = 0x3F
T_BITN = 0x68
T_DECIMALN = 0x6A
T_NUMERICN = 0x6C
T_FLTN = 0x6D
T_MONEYN = 0x6E
T_DATETIMN = 0x6F
T_DATEN = 0x28
T_TIMEN = 0x29
T_DATETIME2N = 0x2A
T_DATETIMEOFFSETN = 0x2B
T_BIGVARBIN = 0xA5
T_BIGVARCHR = 0xA7
T_BIGBINARY = 0xAD
T_BIGCHAR = 0xAF
T_NVARCHAR = 0xE7
T_NCHAR = 0xEF
T_XML = 0xF1
T_TEXT = 0x23
T_IMAGE = 0x22
T_NTEXT = 0x63
T_SSVARIANT = 0x62

FIXED_SIZES = {T_NULL: 0, T_INT1: 1, T_BIT: 1, T_INT2: 2, T_INT4: 4, T_DATETIM4: 4,
               T_FLT4: 4, T_MONEY: 8, T_DATETIME: 8, T_FLT8: 8, T_MONEY4: 4, T_INT8: 8}

EPOCH_1900 = datetime.datetime(1900, 1, 1)
EPOCH_0001 = datetime.date(1, 1, 1)

VERBOSE = False
LOG_LOCK = threading.Lock()


def log(msg):
    with LOG_LOCK:
        sys.stderr.write(msg + '\n')
        sys.stderr.flush()


class ProtocolError(Exception):
    pass


class Attention(Exception):
    """The client cancelled the running request."""


class SqlError(Exception):
    """An error reported to the client as an ERROR token."""

    def __init__(self, message, number=50000, severity=16, state=1):
        Exception.__init__(self, message)
        self.number = number
        self.severity = severity
        self.state = state


# --------------------------------------------------------------------------
# dates
# --------------------------------------------------------------------------

_DT_RE = re.compile(r'^\s*(\d{4})-(\d{1,2})-(\d{1,2})'
                    r'(?:[ T](\d{1,2}):(\d{2})(?::(\d{2})(?:[.,](\d+))?)?)?\s*(Z|[+-]\d{2}:?\d{2})?\s*$')


def parse_dt(v):
    """datetime from a stored value (text), None when it is not a date."""
    if isinstance(v, datetime.datetime):
        return v
    if isinstance(v, datetime.date):
        return datetime.datetime(v.year, v.month, v.day)
    if isinstance(v, bytes):
        try:
            v = v.decode('utf-8')
        except UnicodeDecodeError:
            return None
    if not isinstance(v, str):
        return None
    m = _DT_RE.match(v)
    if not m:
        return None
    y, mo, d, h, mi, s, frac, _tz = m.groups()
    us = int((frac or '0')[:6].ljust(6, '0'))
    try:
        return datetime.datetime(int(y), int(mo), int(d), int(h or 0), int(mi or 0), int(s or 0), us)
    except ValueError:
        return None


def fmt_dt(dt):
    """The text form dates are stored in: 'YYYY-MM-DD HH:MM:SS.fff'."""
    return '%04d-%02d-%02d %02d:%02d:%02d.%03d' % (
        dt.year, dt.month, dt.day, dt.hour, dt.minute, dt.second, dt.microsecond // 1000)


def now_text():
    return fmt_dt(datetime.datetime.now())


def enc_datetime(dt):
    """DATETIME: days since 1900-01-01 and 1/300 s since midnight."""
    days = (dt.date() - EPOCH_1900.date()).days
    secs = dt.hour * 3600 + dt.minute * 60 + dt.second
    ticks = int(round((secs + dt.microsecond / 1e6) * 300))
    if ticks >= 300 * 86400:
        days += 1
        ticks -= 300 * 86400
    return struct.pack('<iI', days, ticks)


def dec_datetime(b):
    days, ticks = struct.unpack('<iI', b)
    ms = int(ticks * 10 / 3 + 0.5)
    return EPOCH_1900 + datetime.timedelta(days=days, milliseconds=ms)


def dec_time(b, scale):
    n = int.from_bytes(b, 'little')
    us = n * 10 ** 6 // 10 ** scale if scale <= 6 else n // 10 ** (scale - 6)
    return datetime.timedelta(microseconds=us)


def dec_date(b):
    return datetime.datetime.combine(EPOCH_0001 + datetime.timedelta(days=int.from_bytes(b, 'little')),
                                     datetime.time())


# --------------------------------------------------------------------------
# SQL functions registered in SQLite (T-SQL ones SQLite lacks)
# --------------------------------------------------------------------------

_UNITS = {
    'year': 'year', 'yy': 'year', 'yyyy': 'year',
    'quarter': 'quarter', 'qq': 'quarter', 'q': 'quarter',
    'month': 'month', 'mm': 'month', 'm': 'month',
    'dayofyear': 'dayofyear', 'dy': 'dayofyear', 'y': 'dayofyear',
    'day': 'day', 'dd': 'day', 'd': 'day',
    'week': 'week', 'wk': 'week', 'ww': 'week',
    'weekday': 'weekday', 'dw': 'weekday', 'w': 'weekday',
    'hour': 'hour', 'hh': 'hour',
    'minute': 'minute', 'mi': 'minute', 'n': 'minute',
    'second': 'second', 'ss': 'second', 's': 'second',
    'millisecond': 'millisecond', 'ms': 'millisecond',
    'microsecond': 'microsecond', 'mcs': 'microsecond',
    'nanosecond': 'nanosecond', 'ns': 'nanosecond',
}


def _unit(u):
    try:
        return _UNITS[str(u).strip().strip('\'"[]').lower()]
    except KeyError:
        raise ValueError('invalid date part %r' % (u,))


def _micros(dt):
    d = dt - EPOCH_1900
    return (d.days * 86400 + d.seconds) * 10 ** 6 + d.microseconds


def fn_datediff(unit, a, b):
    if a is None or b is None:
        return None
    da, db = parse_dt(a), parse_dt(b)
    if da is None or db is None:
        raise ValueError('DATEDIFF: not a date')
    u = _unit(unit)
    if u == 'year':
        return db.year - da.year
    if u == 'quarter':
        return (db.year * 4 + (db.month - 1) // 3) - (da.year * 4 + (da.month - 1) // 3)
    if u == 'month':
        return (db.year * 12 + db.month) - (da.year * 12 + da.month)
    if u in ('day', 'dayofyear', 'weekday'):
        return (db.date() - da.date()).days
    if u == 'week':   # weeks start on Sunday
        return db.date().toordinal() // 7 - da.date().toordinal() // 7
    ua, ub = _micros(da), _micros(db)
    div = {'hour': 3600 * 10 ** 6, 'minute': 60 * 10 ** 6, 'second': 10 ** 6,
           'millisecond': 1000, 'microsecond': 1}.get(u)
    if div is not None:
        return ub // div - ua // div
    return (ub - ua) * 1000   # nanosecond


def fn_dateadd(unit, n, d):
    if n is None or d is None:
        return None
    dt = parse_dt(d)
    if dt is None:
        raise ValueError('DATEADD: not a date')
    u = _unit(unit)
    n = int(n)
    if u in ('year', 'quarter', 'month'):
        months = n * {'year': 12, 'quarter': 3, 'month': 1}[u]
        total = dt.year * 12 + dt.month - 1 + months
        y, m = divmod(total, 12)
        m += 1
        import calendar
        day = min(dt.day, calendar.monthrange(y, m)[1])
        return fmt_dt(dt.replace(year=y, month=m, day=day))
    delta = {'day': datetime.timedelta(days=n), 'dayofyear': datetime.timedelta(days=n),
             'weekday': datetime.timedelta(days=n), 'week': datetime.timedelta(weeks=n),
             'hour': datetime.timedelta(hours=n), 'minute': datetime.timedelta(minutes=n),
             'second': datetime.timedelta(seconds=n), 'millisecond': datetime.timedelta(milliseconds=n),
             'microsecond': datetime.timedelta(microseconds=n),
             'nanosecond': datetime.timedelta(microseconds=n // 1000)}[u]
    return fmt_dt(dt + delta)


def fn_datepart(unit, d):
    if d is None:
        return None
    dt = parse_dt(d)
    if dt is None:
        raise ValueError('DATEPART: not a date')
    u = _unit(unit)
    if u == 'year':
        return dt.year
    if u == 'quarter':
        return (dt.month - 1) // 3 + 1
    if u == 'month':
        return dt.month
    if u == 'dayofyear':
        return dt.timetuple().tm_yday
    if u == 'day':
        return dt.day
    if u == 'week':
        jan1 = datetime.date(dt.year, 1, 1)
        return (dt.date().toordinal() // 7) - (jan1.toordinal() // 7) + 1
    if u == 'weekday':   # Sunday = 1
        return (dt.weekday() + 1) % 7 + 1
    if u == 'hour':
        return dt.hour
    if u == 'minute':
        return dt.minute
    if u == 'second':
        return dt.second
    if u == 'millisecond':
        return dt.microsecond // 1000
    if u == 'microsecond':
        return dt.microsecond
    return dt.microsecond * 1000


def fn_charindex(sub, s, start=1):
    if sub is None or s is None:
        return None
    start = max(int(start or 1), 1)
    return str(s).lower().find(str(sub).lower(), start - 1) + 1


class TsqlAvg:
    """AVG as SQL Server computes it: integer inputs give an integer
    (truncated toward zero), any real input gives a real."""

    def __init__(self):
        self.total = 0
        self.count = 0
        self.all_int = True

    def step(self, v):
        if v is None:
            return
        if isinstance(v, str):
            try:
                v = float(v) if ('.' in v or 'e' in v.lower()) else int(v)
            except ValueError:
                raise ValueError('AVG of a non-numeric value')
        if not isinstance(v, int):
            self.all_int = False
        self.total += v
        self.count += 1

    def finalize(self):
        if self.count == 0:
            return None
        if self.all_int:
            q = abs(self.total) // self.count
            return q if self.total >= 0 else -q
        return float(self.total) / self.count


def _conv_bit(b):
    try:
        return bool(int(float(b)))
    except ValueError:
        return b.decode('utf-8', 'replace')


def _conv_guid(b):
    if len(b) == 16:
        try:
            b.decode('ascii')
        except UnicodeDecodeError:
            return uuid.UUID(bytes_le=bytes(b))
    s = b.decode('utf-8', 'replace')
    try:
        return uuid.UUID(s.strip().strip('{}'))
    except ValueError:
        return s


def _conv_dt(b):
    dt = parse_dt(b)
    return dt if dt is not None else b.decode('utf-8', 'replace')


sqlite3.register_converter('BIT', _conv_bit)
sqlite3.register_converter('UNIQUEIDENTIFIER', _conv_guid)
for _n in ('DATETIME', 'DATETIME2', 'SMALLDATETIME', 'DATE'):
    sqlite3.register_converter(_n, _conv_dt)


# --------------------------------------------------------------------------
# T-SQL tokens, batch splitting and translation to SQLite
# --------------------------------------------------------------------------

_TOKEN_RE = re.compile(r"""
 (?P<ws>\s+|--[^\n]*|/\*.*?\*/)
|(?P<str>[Nn]?'(?:[^']|'')*')
|(?P<qid>"(?:[^"]|"")*"|\[(?:[^\]]|\]\])*\]|`[^`]*`)
|(?P<hex>0[xX][0-9a-fA-F]*)
|(?P<num>(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?)
|(?P<var>@@?[A-Za-z_\#$][\w\#$@]*)
|(?P<word>[A-Za-z_\#][\w\#$@]*)
|(?P<op><=|>=|<>|!=|!<|!>|\|\||[^\s])
""", re.S | re.X)


class Tok(object):
    __slots__ = ('kind', 'text')

    def __init__(self, kind, text):
        self.kind = kind
        self.text = text

    @property
    def up(self):
        return self.text.upper() if self.kind == 'word' else self.text

    def __repr__(self):
        return '%s:%s' % (self.kind, self.text)


def tokenize(sql):
    out = []
    pos = 0
    n = len(sql)
    while pos < n:
        m = _TOKEN_RE.match(sql, pos)
        if not m:   # unterminated comment or quote: keep the rest as is
            out.append(Tok('op', sql[pos:]))
            break
        out.append(Tok(m.lastgroup, m.group()))
        pos = m.end()
    return out


def sig(tokens):
    return [t for t in tokens if t.kind != 'ws']


def split_batch(tokens):
    """Statements of a batch: separated by ';' or by a line holding only GO."""
    stmts = []
    cur = []
    for i, t in enumerate(tokens):
        if t.kind == 'op' and t.text == ';':
            stmts.append(cur)
            cur = []
            continue
        if t.kind == 'word' and t.up == 'GO':
            before = tokens[i - 1] if i > 0 else None
            after = tokens[i + 1] if i + 1 < len(tokens) else None
            if (before is None or (before.kind == 'ws' and '\n' in before.text)) and \
                    (after is None or (after.kind == 'ws' and '\n' in after.text) or
                     (after.kind == 'num')):
                stmts.append(cur)
                cur = []
                continue
        cur.append(t)
    stmts.append(cur)
    return [s for s in stmts if sig(s)]


def find_close(tokens, i):
    """Index of the ')' matching the '(' at i."""
    depth = 0
    for j in range(i, len(tokens)):
        t = tokens[j]
        if t.kind == 'op':
            if t.text == '(':
                depth += 1
            elif t.text == ')':
                depth -= 1
                if depth == 0:
                    return j
    return -1


def split_top(tokens, sep=','):
    """Split a token list at depth-0 separators."""
    parts = [[]]
    depth = 0
    for t in tokens:
        if t.kind == 'op' and t.text == '(':
            depth += 1
        elif t.kind == 'op' and t.text == ')':
            depth -= 1
        elif depth == 0 and t.kind == 'op' and t.text == sep:
            parts.append([])
            continue
        parts[-1].append(t)
    return parts


def next_sig(tokens, i):
    j = i
    while j < len(tokens) and tokens[j].kind == 'ws':
        j += 1
    return j


def prev_sig_out(out):
    for j in range(len(out) - 1, -1, -1):
        if out[j].kind != 'ws':
            return j
    return -1


def param_key(name):
    """'@Device0' -> 'device0' (SQL Server parameter names ignore case)."""
    return re.sub(r'\W', '_', name.lstrip('@')).lower()


def sqlite_type(type_tokens):
    k = decl_kind(''.join(t.text for t in type_tokens))
    return {'int': 'INTEGER', 'bigint': 'INTEGER', 'bit': 'INTEGER', 'float': 'REAL',
            'binary': 'BLOB'}.get(k, 'TEXT')


_DATE_UNIT_FUNCS = ('DATEDIFF', 'DATEDIFF_BIG', 'DATEADD', 'DATEPART', 'DATENAME')
_HINTS = {'NOLOCK', 'READUNCOMMITTED', 'ROWLOCK', 'UPDLOCK', 'HOLDLOCK', 'PAGLOCK', 'TABLOCK',
          'TABLOCKX', 'READCOMMITTED', 'READPAST', 'XLOCK', 'SERIALIZABLE', 'REPEATABLEREAD'}
# SQLite keywords that are plain identifiers in T-SQL (a column may be named Limit)
_SQLITE_ONLY_KEYWORDS = {'LIMIT', 'NOTHING', 'NOTNULL', 'RETURNING', 'AUTOINCREMENT', 'INDEXED', 'GLOB',
                         'REGEXP', 'WINDOW', 'ISNULL'}
_RENAMES = {'ISNULL': 'IFNULL', 'LEN': 'LENGTH', 'AVG': 'TSQL_AVG', 'SCOPE_IDENTITY': 'last_insert_rowid',
            'DATEDIFF_BIG': 'DATEDIFF', 'GETDATE': 'TSQL_GETDATE', 'SYSDATETIME': 'TSQL_GETDATE',
            'CURRENT_TIMESTAMP': 'TSQL_GETDATE()', 'GETUTCDATE': 'TSQL_GETUTCDATE',
            'SYSUTCDATETIME': 'TSQL_GETUTCDATE', 'NEWID': 'TSQL_NEWID', 'CHARINDEX': 'TSQL_CHARINDEX'}


def translate(tokens, session=None):
    """T-SQL tokens -> SQLite text."""
    out = []
    i = 0
    n = len(tokens)
    while i < n:
        t = tokens[i]
        k = t.kind
        if k == 'str':
            out.append(Tok('str', t.text[1:] if t.text[0] in 'Nn' else t.text))
        elif k == 'hex':
            out.append(Tok('str', "X'%s'" % (t.text[2:] if len(t.text[2:]) % 2 == 0 else '0' + t.text[2:])))
        elif k == 'var':
            up = t.text.upper()
            if up == '@@IDENTITY':
                out.append(Tok('word', 'last_insert_rowid()'))
            elif up == '@@ROWCOUNT':
                out.append(Tok('word', 'changes()'))
            elif up == '@@VERSION':
                out.append(Tok('str', "'Microsoft SQL Server (DelPro stand-in on SQLite %s)'" % sqlite3.sqlite_version))
            elif up == '@@SPID':
                out.append(Tok('num', str(session.spid if session else 51)))
            elif up == '@@TRANCOUNT':
                out.append(Tok('num', '1' if DB.conn.in_transaction else '0'))
            elif up.startswith('@@'):
                raise SqlError("Unknown global variable '%s'." % t.text, 137, 15)
            else:
                out.append(Tok('var', ':' + param_key(t.text)))
        elif k in ('word', 'qid'):
            up = t.up if k == 'word' else t.text.strip('[]"').upper()
            j = next_sig(tokens, i + 1)
            nxt = tokens[j] if j < n else None
            is_call = nxt is not None and nxt.kind == 'op' and nxt.text == '('
            # dbo.Table, DelPro.dbo.Table -> Table
            if up == 'DBO' and nxt is not None and nxt.kind == 'op' and nxt.text == '.':
                p = prev_sig_out(out)
                if p >= 0 and out[p].kind == 'op' and out[p].text == '.':
                    q = prev_sig_out(out[:p])
                    del out[q if q >= 0 else p:]
                i = j + 1
                continue
            if k == 'word' and up == 'CONVERT' and is_call:
                close = find_close(tokens, j)
                if close > 0:
                    args = split_top(tokens[j + 1:close])
                    if len(args) >= 2:
                        out.append(Tok('word', 'CAST('))
                        out.extend(tokenize(translate(args[1], session)))
                        out.append(Tok('word', ' AS ' + sqlite_type(args[0]) + ')'))
                        i = close + 1
                        continue
            if k == 'word' and up == 'CAST' and is_call:
                close = find_close(tokens, j)
                if close > 0:
                    inner = tokens[j + 1:close]
                    depth = 0
                    as_at = -1
                    for x, tt in enumerate(inner):
                        if tt.kind == 'op' and tt.text == '(':
                            depth += 1
                        elif tt.kind == 'op' and tt.text == ')':
                            depth -= 1
                        elif depth == 0 and tt.kind == 'word' and tt.up == 'AS':
                            as_at = x
                    if as_at >= 0:
                        out.append(Tok('word', 'CAST('))
                        out.extend(tokenize(translate(inner[:as_at], session)))
                        out.append(Tok('word', ' AS ' + sqlite_type(inner[as_at + 1:]) + ')'))
                        i = close + 1
                        continue
            if k == 'word' and up in _DATE_UNIT_FUNCS and is_call:
                u = next_sig(tokens, j + 1)
                if u < n and tokens[u].kind in ('word', 'qid', 'str'):
                    out.append(Tok('word', _RENAMES.get(up, up)))
                    out.append(Tok('op', '('))
                    out.append(Tok('str', "'%s'" % tokens[u].text.strip('\'"[]')))
                    i = u + 1
                    continue
            if k == 'word' and up == 'WITH' and is_call:
                close = find_close(tokens, j)
                words = [x.up for x in sig(tokens[j + 1:close]) if not (x.kind == 'op' and x.text == ',')]
                if close > 0 and words and all(w in _HINTS for w in words):
                    i = close + 1
                    continue
            if k == 'word' and up in ('CLUSTERED', 'NONCLUSTERED'):
                i += 1
                continue
            if k == 'word' and up == 'IDENTITY':
                # INT IDENTITY(1,1) -> INTEGER (a rowid alias with PRIMARY KEY)
                p = prev_sig_out(out)
                if p >= 0 and out[p].kind == 'word' and out[p].text.upper() in ('INT', 'BIGINT', 'SMALLINT'):
                    out[p] = Tok('word', 'INTEGER')
                if is_call:
                    close = find_close(tokens, j)
                    i = (close if close > 0 else j) + 1
                else:
                    i += 1
                continue
            if k == 'word' and up == 'TRAN':
                out.append(Tok('word', 'TRANSACTION'))
                i += 1
                continue
            if k == 'word' and up == 'MAX' and nxt is not None and nxt.kind == 'op' and nxt.text == ')':
                p = prev_sig_out(out)
                if p >= 0 and out[p].kind == 'op' and out[p].text == '(':
                    out.append(Tok('num', '2147483647'))
                    i += 1
                    continue
            if k == 'word':
                p = prev_sig_out(out)
                after_dot = p >= 0 and out[p].kind == 'op' and out[p].text == '.'
                if not is_call and (after_dot or up in _SQLITE_ONLY_KEYWORDS):
                    # an identifier in T-SQL (Timer.Limit, Limit): quote it for SQLite
                    out.append(Tok('qid', '"%s"' % t.text))
                    i += 1
                    continue
            if k == 'word' and up in _RENAMES and (is_call or up == 'CURRENT_TIMESTAMP'):
                out.append(Tok('word', _RENAMES[up]))
                i += 1
                continue
            out.append(t)
        else:
            out.append(t)
        i += 1
    # SELECT [DISTINCT] TOP n ... -> SELECT [DISTINCT] ... LIMIT n
    s = [x for x in range(len(out)) if out[x].kind != 'ws']
    if len(s) >= 3 and out[s[0]].kind == 'word' and out[s[0]].text.upper() == 'SELECT':
        p = 1
        while p < len(s) and out[s[p]].kind == 'word' and out[s[p]].text.upper() in ('DISTINCT', 'ALL'):
            p += 1
        if p + 1 < len(s) and out[s[p]].kind == 'word' and out[s[p]].text.upper() == 'TOP':
            a = s[p + 1]
            if out[a].kind == 'op' and out[a].text == '(':
                b = find_close(out, a)
                limit = ''.join(x.text for x in out[a:b + 1])
            else:
                b = a
                limit = out[a].text
            del out[s[p]:b + 1]
            out.append(Tok('word', ' LIMIT ' + limit))
    return ''.join(t.text for t in out)


# --------------------------------------------------------------------------
# type inference for result columns (what SQL Server would declare)
# --------------------------------------------------------------------------

_RANK = {'binary': 0, 'guid': 1, 'text': 2, 'bit': 3, 'int': 4, 'bigint': 5, 'float': 6, 'datetime': 7}


def decl_kind(decl):
    d = (decl or '').strip().upper()
    if not d:
        return None
    if 'UNIQUEIDENTIFIER' in d:
        return 'guid'
    if d.startswith('BIT'):
        return 'bit'
    if 'BIGINT' in d:
        return 'bigint'
    if 'INT' in d:
        return 'int'
    if 'CHAR' in d or 'TEXT' in d or 'CLOB' in d or 'XML' in d or 'SYSNAME' in d:
        return 'text'
    if any(x in d for x in ('FLOA', 'REAL', 'DOUB', 'DECIMAL', 'NUMERIC', 'MONEY')):
        return 'float'
    if 'DATE' in d or 'TIME' in d:
        return 'datetime'
    if 'BINARY' in d or 'BLOB' in d or 'IMAGE' in d:
        return 'binary'
    return None


def combine(kinds):
    ks = [k for k in kinds if k]
    if not ks:
        return None
    return max(ks, key=lambda k: _RANK[k])


_CLAUSE_END = {'FROM', 'INTO', 'WHERE', 'GROUP', 'ORDER', 'UNION', 'HAVING', 'EXCEPT', 'INTERSECT',
               'LIMIT', 'OPTION', 'FOR'}
_FROM_END = {'WHERE', 'GROUP', 'ORDER', 'UNION', 'HAVING', 'EXCEPT', 'INTERSECT', 'LIMIT', 'OPTION', 'FOR'}
_NOT_ALIAS = {'ON', 'JOIN', 'INNER', 'LEFT', 'RIGHT', 'FULL', 'CROSS', 'OUTER', 'WHERE', 'GROUP', 'ORDER',
              'WITH', 'HAVING', 'UNION', 'LIMIT', 'USING', 'NATURAL', 'APPLY', 'OPTION', 'END', 'NULL',
              'AND', 'OR', 'NOT', 'THEN', 'ELSE', 'WHEN', 'CASE', 'DISTINCT', 'AS', 'FROM'}
_TEXT_FUNCS = {'UPPER', 'LOWER', 'SUBSTRING', 'SUBSTR', 'LTRIM', 'RTRIM', 'TRIM', 'REPLACE', 'CONCAT',
               'LEFT', 'RIGHT', 'STR', 'FORMAT', 'DATENAME', 'QUOTENAME', 'REPLICATE', 'STUFF', 'REVERSE'}
_INT_FUNCS = {'COUNT', 'DATEDIFF', 'DATEPART', 'YEAR', 'MONTH', 'DAY', 'LEN', 'LENGTH', 'CHARINDEX',
              'INSTR', 'SIGN', 'DATALENGTH', 'PATINDEX'}
_DATE_FUNCS = {'DATEADD', 'GETDATE', 'GETUTCDATE', 'SYSDATETIME', 'SYSUTCDATETIME'}
_SAME_FUNCS = {'SUM', 'AVG', 'MIN', 'MAX', 'ABS', 'ROUND', 'FLOOR', 'CEILING', 'CEIL', 'TOTAL'}
_UNION_FUNCS = {'ISNULL', 'IFNULL', 'COALESCE'}


class Inference(object):
    def __init__(self, db, param_kinds):
        self.db = db
        self.param_kinds = param_kinds or {}
        self.sources = []   # (alias upper, table or None)

    # ---- FROM clause
    def parse_from(self, toks, i):
        n = len(toks)
        expect = True
        depth = 0
        while i < n:
            t = toks[i]
            if t.kind == 'op' and t.text == '(':
                if expect:
                    close = find_close(toks, i)
                    if close < 0:
                        return
                    i = close + 1
                    alias = None
                    if i < n and toks[i].kind == 'word' and toks[i].up == 'AS':
                        i += 1
                    if i < n and toks[i].kind in ('word', 'qid') and toks[i].up not in _NOT_ALIAS:
                        alias = toks[i].text.strip('[]"').upper()
                        i += 1
                    self.sources.append((alias, None))
                    expect = False
                    continue
                depth += 1
            elif t.kind == 'op' and t.text == ')':
                depth -= 1
            elif depth == 0 and t.kind == 'word' and t.up in _FROM_END:
                return
            elif depth == 0 and t.kind == 'op' and t.text == ',':
                expect = True
            elif depth == 0 and t.kind == 'word' and t.up in ('JOIN', 'APPLY'):
                expect = True
            elif expect and t.kind in ('word', 'qid'):
                parts = [t.text.strip('[]"`')]
                i += 1
                while i + 1 < n and toks[i].kind == 'op' and toks[i].text == '.' and \
                        toks[i + 1].kind in ('word', 'qid'):
                    parts.append(toks[i + 1].text.strip('[]"`'))
                    i += 2
                table = parts[-1]
                alias = table
                if i < n and toks[i].kind == 'word' and toks[i].up == 'AS':
                    i += 1
                if i < n and toks[i].kind in ('word', 'qid') and toks[i].up not in _NOT_ALIAS:
                    alias = toks[i].text.strip('[]"`')
                    i += 1
                self.sources.append((alias.upper(), table))
                expect = False
                continue
            i += 1

    def columns_of(self, table):
        return self.db.table_columns(table) if table else None

    def column(self, qual, name):
        name = name.strip('[]"`').upper()
        if qual is not None:
            qual = qual.strip('[]"`').upper()
            for alias, table in self.sources:
                if alias == qual or (table and table.upper() == qual):
                    cols = self.columns_of(table)
                    if cols is None:
                        return None
                    return decl_kind(cols.get(name))
            return None
        for alias, table in self.sources:
            cols = self.columns_of(table)
            if cols and name in cols:
                return decl_kind(cols[name])
        return None

    # ---- expressions
    def etype(self, e):
        while len(e) >= 2 and e[0].kind == 'op' and e[0].text == '(' and find_close(e, 0) == len(e) - 1:
            e = e[1:-1]
        if not e:
            return None
        # depth-0 binary arithmetic
        parts, ops = [[]], []
        depth = 0
        for t in e:
            if t.kind == 'op' and t.text == '(' or t.kind == 'word' and t.up == 'CASE':
                depth += 1
            elif t.kind == 'op' and t.text == ')' or t.kind == 'word' and t.up == 'END':
                depth -= 1
            elif depth == 0 and t.kind == 'op' and t.text in ('=', '<', '>', '<=', '>=', '<>', '!='):
                return None
            elif depth == 0 and t.kind == 'word' and t.up in ('AND', 'OR', 'NOT', 'LIKE', 'IN', 'IS', 'BETWEEN'):
                return None
            elif depth == 0 and t.kind == 'op' and t.text in ('+', '-', '*', '/', '%', '||') and parts[-1]:
                ops.append(t.text)
                parts.append([])
                continue
            parts[-1].append(t)
        if len(parts) > 1:
            kinds = [self.etype(p) for p in parts if p]
            if '||' in ops or ('+' in ops and 'text' in kinds):
                return 'text'
            return combine(kinds)
        t0 = e[0]
        if t0.kind == 'op' and t0.text in ('-', '+') and len(e) > 1:
            return self.etype(e[1:])
        if t0.kind == 'word' and t0.up == 'CASE' and e[-1].kind == 'word' and e[-1].up == 'END':
            return self.case_type(e)
        if len(e) >= 3 and t0.kind in ('word', 'qid') and e[1].kind == 'op' and e[1].text == '(' \
                and find_close(e, 1) == len(e) - 1:
            return self.func_type(t0.up if t0.kind == 'word' else t0.text.strip('[]"').upper(), e[2:-1])
        if len(e) == 1:
            if t0.kind == 'num':
                if '.' in t0.text or 'e' in t0.text.lower():
                    return 'float'
                return 'int' if int(t0.text) < 2 ** 31 else 'bigint'
            if t0.kind == 'str':
                return 'text'
            if t0.kind == 'hex':
                return 'binary'
            if t0.kind == 'var':
                if t0.text.startswith('@@'):
                    return 'int' if t0.text.upper() in ('@@ROWCOUNT', '@@SPID', '@@TRANCOUNT') else None
                return self.param_kinds.get(param_key(t0.text))
            if t0.kind == 'word' and t0.up == 'NULL':
                return None
            if t0.kind == 'word' and t0.up == 'CURRENT_TIMESTAMP':
                return 'datetime'
            if t0.kind in ('word', 'qid'):
                return self.column(None, t0.text)
            return None
        names = [t for t in e if not (t.kind == 'op' and t.text == '.')]
        if len(e) == 2 * len(names) - 1 and all(t.kind in ('word', 'qid') for t in names) and len(names) >= 2:
            return self.column(names[-2].text, names[-1].text)
        return None

    def case_type(self, e):
        results = []
        cur = None
        depth = 0
        for t in e[1:-1]:
            if t.kind == 'op' and t.text == '(' or t.kind == 'word' and t.up == 'CASE':
                depth += 1
            elif t.kind == 'op' and t.text == ')' or t.kind == 'word' and t.up == 'END':
                depth -= 1
            elif depth == 0 and t.kind == 'word' and t.up in ('WHEN', 'THEN', 'ELSE'):
                if cur is not None:
                    results.append(cur)
                cur = [] if t.up in ('THEN', 'ELSE') else None
                continue
            if cur is not None:
                cur.append(t)
        if cur is not None:
            results.append(cur)
        return combine([self.etype(r) for r in results])

    def func_type(self, name, args):
        parts = split_top(args)
        first = parts[0] if parts else []
        if first and first[0].kind == 'word' and first[0].up in ('DISTINCT', 'ALL'):
            first = first[1:]
        if name == 'COUNT_BIG' or name == 'DATEDIFF_BIG':
            return 'bigint'
        if name in _INT_FUNCS:
            return 'int'
        if name in _DATE_FUNCS:
            return 'datetime'
        if name in _TEXT_FUNCS:
            return 'text'
        if name == 'NEWID':
            return 'guid'
        if name in _SAME_FUNCS:
            k = self.etype(first) if first else None
            return 'int' if k == 'bit' and name in ('SUM', 'AVG') else k
        if name in _UNION_FUNCS:
            return combine([self.etype(p) for p in parts])
        if name == 'NULLIF':
            return self.etype(first)
        if name == 'IIF' and len(parts) == 3:
            return combine([self.etype(parts[1]), self.etype(parts[2])])
        if name == 'CONVERT' and parts:
            return decl_kind(''.join(t.text for t in parts[0]))
        if name == 'CAST':
            for x, t in enumerate(args):
                if t.kind == 'word' and t.up == 'AS':
                    return decl_kind(''.join(tt.text for tt in args[x + 1:]))
        return None

    # ---- select list
    def select_kinds(self, tokens):
        toks = sig(tokens)
        if not toks or toks[0].kind != 'word' or toks[0].up != 'SELECT':
            return None
        n = len(toks)
        i = 1
        while i < n and toks[i].kind == 'word' and toks[i].up in ('DISTINCT', 'ALL'):
            i += 1
        if i < n and toks[i].kind == 'word' and toks[i].up == 'TOP':
            i += 1
            if i < n and toks[i].kind == 'op' and toks[i].text == '(':
                i = find_close(toks, i) + 1
            else:
                i += 1
            if i < n and toks[i].kind == 'word' and toks[i].up == 'PERCENT':
                i += 1
        j = i
        depth = 0
        while j < n:
            t = toks[j]
            if t.kind == 'op' and t.text == '(':
                depth += 1
            elif t.kind == 'op' and t.text == ')':
                depth -= 1
            elif depth == 0 and t.kind == 'word' and t.up in _CLAUSE_END:
                break
            j += 1
        if j < n and toks[j].up == 'FROM':
            self.parse_from(toks, j + 1)
        kinds = []
        for item in split_top(toks[i:j]):
            if not item:
                return None
            if len(item) == 1 and item[0].kind == 'op' and item[0].text == '*':
                for alias, table in self.sources:
                    cols = self.columns_of(table)
                    if cols is None:
                        return None
                    kinds.extend(decl_kind(v) for v in cols.values())
                continue
            if len(item) >= 3 and item[-1].kind == 'op' and item[-1].text == '*' and item[-2].text == '.':
                qual = item[-3].text.strip('[]"`').upper()
                found = False
                for alias, table in self.sources:
                    if alias == qual or (table and table.upper() == qual):
                        cols = self.columns_of(table)
                        if cols is None:
                            return None
                        kinds.extend(decl_kind(v) for v in cols.values())
                        found = True
                        break
                if not found:
                    return None
                continue
            kinds.append(self.etype(strip_alias(item)))
        return kinds


def strip_alias(item):
    if len(item) >= 3 and item[-2].kind == 'word' and item[-2].up == 'AS':
        return item[:-2]
    if len(item) >= 2 and item[-1].kind in ('word', 'qid', 'str') and \
            not (item[-1].kind == 'word' and item[-1].up in _NOT_ALIAS):
        p = item[-2]
        if p.kind == 'op' and p.text == ')' or p.kind in ('qid', 'num', 'str', 'var') or \
                (p.kind == 'word' and p.up not in _NOT_ALIAS | {'CASE', 'WHEN', 'THEN', 'ELSE'}):
            return item[:-1]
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
    if isinstance(v, str):
        return 'text'
    if isinstance(v, (bytes, bytearray, memoryview)):
        return 'binary'
    if isinstance(v, uuid.UUID):
        return 'guid'
    if isinstance(v, (datetime.datetime, datetime.date)):
        return 'datetime'
    return 'text'


def _as_guid(v):
    if isinstance(v, uuid.UUID):
        return v
    try:
        if isinstance(v, (bytes, bytearray)) and len(v) == 16:
            return uuid.UUID(bytes_le=bytes(v))
        return uuid.UUID(str(v).strip().strip('{}'))
    except ValueError:
        return None


def decide(vals, k):
    """(kind, size) of a result column from its non-null values and the inferred kind."""
    if not vals:
        kind = k or 'int'
        return (kind, 8 if kind == 'bigint' else None)
    vk = set(value_kind(v) for v in vals)
    if vk == {'bit'}:
        return ('bit', None)
    if vk == {'guid'}:
        return ('guid', None)
    if vk == {'datetime'}:
        return ('datetime', None)
    if k == 'float' and vk <= {'int', 'float', 'bit'}:
        return ('float', None)
    if k == 'bit' and vk <= {'int', 'bit'} and all(v in (0, 1) for v in vals):
        return ('bit', None)
    if k == 'guid' and vk <= {'text', 'guid', 'binary'} and all(_as_guid(v) is not None for v in vals):
        return ('guid', None)
    if k == 'datetime' and vk <= {'text', 'datetime'} and all(parse_dt(v) is not None for v in vals):
        return ('datetime', None)
    if vk <= {'int', 'bit'}:
        lo, hi = min(int(v) for v in vals), max(int(v) for v in vals)
        if lo < -2 ** 63 or hi >= 2 ** 63:
            return ('float', None)
        if k == 'bigint' or lo < -2 ** 31 or hi >= 2 ** 31:
            return ('bigint', None)
        return ('int', None)
    if vk <= {'int', 'float', 'bit'}:
        return ('float', None)
    if vk <= {'binary'}:
        return ('binary', None)
    return ('text', None)


def _text_of(v):
    if isinstance(v, str):
        return v
    if isinstance(v, bool):
        return '1' if v else '0'
    if isinstance(v, uuid.UUID):
        return str(v).upper()
    if isinstance(v, datetime.datetime):
        return fmt_dt(v)
    if isinstance(v, (bytes, bytearray, memoryview)):
        return '0x' + bytes(v).hex().upper()
    if isinstance(v, float):
        return repr(v)
    return str(v)


def b_varchar(s):
    b = s.encode('utf-16-le')
    return bytes([len(b) // 2]) + b


def us_varchar(s):
    b = s.encode('utf-16-le')
    return struct.pack('<H', len(b) // 2) + b


def encode_result(names, rows, inferred):
    ncols = len(names)
    cols = []
    for c in range(ncols):
        vals = [r[c] for r in rows if r[c] is not None]
        k = inferred[c] if inferred is not None and c < len(inferred) else None
        kind, _ = decide(vals, k)
        info = {'kind': kind}
        if kind == 'text':
            longest = max([len(_text_of(v).encode('utf-16-le')) // 2 for v in vals] or [0])
            info['max'] = longest > 4000
        elif kind == 'binary':
            longest = max([len(bytes(v)) for v in vals] or [0])
            info['max'] = longest > 8000
        cols.append(info)

    out = bytearray([TOK_COLMETADATA])
    out += struct.pack('<H', ncols)
    for name, info in zip(names, cols):
        out += struct.pack('<IH', 0, 0x0001)   # user type, flags: nullable
        kind = info['kind']
        if kind == 'int':
            out += bytes([T_INTN, 4])
        elif kind == 'bigint':
            out += bytes([T_INTN, 8])
        elif kind == 'float':
            out += bytes([T_FLTN, 8])
        elif kind == 'bit':
            out += bytes([T_BITN, 1])
        elif kind == 'guid':
            out += bytes([T_GUID, 16])
        elif kind == 'datetime':
            out += bytes([T_DATETIMN, 8])
        elif kind == 'binary':
            out += bytes([T_BIGVARBIN]) + struct.pack('<H', 0xFFFF if info['max'] else 8000)
        else:
            out += bytes([T_NVARCHAR]) + struct.pack('<H', 0xFFFF if info['max'] else 8000) + COLLATION
        out += b_varchar((name or '')[:128])

    for r in rows:
        out.append(TOK_ROW)
        for c, info in enumerate(cols):
            v = r[c]
            kind = info['kind']
            if kind in ('text', 'binary'):
                if v is None:
                    out += b'\xff' * (8 if info['max'] else 2)
                    continue
                b = _text_of(v).encode('utf-16-le') if kind == 'text' else bytes(v)
                if info['max']:
                    out += struct.pack('<Q', len(b))
                    if b:
                        out += struct.pack('<I', len(b)) + b
                    out += struct.pack('<I', 0)
                else:
                    out += struct.pack('<H', len(b)) + b
                continue
            if v is None:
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
                out += b'\x10' + _as_guid(v).bytes_le
            elif kind == 'datetime':
                out += b'\x08' + enc_datetime(parse_dt(v))
    return bytes(out)


def tok_done(token, status, curcmd, count):
    return struct.pack('<BHHQ', token, status, curcmd, max(count, 0))


def tok_error(message, number=50000, severity=16, state=1, line=1):
    body = struct.pack('<iBB', number, state, severity) + us_varchar(message[:4000]) + \
        b_varchar(SERVER_NAME) + b_varchar('') + struct.pack('<i', line)
    return bytes([TOK_ERROR]) + struct.pack('<H', len(body)) + body


def tok_envchange(typ, new, old):
    body = bytes([typ]) + new + old
    return bytes([TOK_ENVCHANGE]) + struct.pack('<H', len(body)) + body


def sqlite_error(e):
    """Map an SQLite error to a SQL Server error number."""
    msg = str(e)
    low = msg.lower()
    if 'no such table' in low:
        return SqlError("Invalid object name '%s'. (%s)" % (msg.split(':')[-1].strip(), msg), 208)
    if 'no such column' in low:
        return SqlError("Invalid column name '%s'. (%s)" % (msg.split(':')[-1].strip(), msg), 207)
    if 'syntax error' in low or 'incomplete input' in low:
        return SqlError('Incorrect syntax. (%s)' % msg, 102, 15)
    if 'unique constraint' in low:
        return SqlError('Violation of PRIMARY KEY or UNIQUE constraint. (%s)' % msg, 2627, 14)
    if 'not null constraint' in low:
        return SqlError('Cannot insert the value NULL. (%s)' % msg, 515)
    if 'binding parameter' in low:
        name = msg.rsplit(':', 1)[-1].rstrip('.')
        return SqlError('Must declare the scalar variable "@%s". (%s)' % (name, msg), 137, 15)
    if 'one statement at a time' in low:
        return SqlError('Incorrect syntax: separate the statements of a batch with ";". (%s)' % msg, 102, 15)
    if 'locked' in low or 'busy' in low:
        return SqlError('Lock request time out period exceeded. (%s)' % msg, 1222)
    return SqlError(msg, 50000)


# --------------------------------------------------------------------------
# the shared database
# --------------------------------------------------------------------------

class Database(object):
    def __init__(self, path, lock_timeout):
        self.path = path
        self.lock_timeout = lock_timeout
        self.conn = sqlite3.connect(path, check_same_thread=False, isolation_level=None,
                                    detect_types=sqlite3.PARSE_DECLTYPES)
        c = self.conn
        c.create_function('DATEDIFF', 3, fn_datediff)
        c.create_function('DATEADD', 3, fn_dateadd)
        c.create_function('DATEPART', 2, fn_datepart)
        c.create_function('YEAR', 1, lambda d: fn_datepart('year', d))
        c.create_function('MONTH', 1, lambda d: fn_datepart('month', d))
        c.create_function('DAY', 1, lambda d: fn_datepart('day', d))
        c.create_function('TSQL_GETDATE', 0, now_text)
        c.create_function('TSQL_GETUTCDATE', 0, lambda: fmt_dt(datetime.datetime.utcnow()))
        c.create_function('TSQL_NEWID', 0, lambda: str(uuid.uuid4()).upper())
        c.create_function('TSQL_CHARINDEX', 2, fn_charindex)
        c.create_function('TSQL_CHARINDEX', 3, fn_charindex)
        c.create_aggregate('TSQL_AVG', 1, TsqlAvg)
        if path != ':memory:':
            try:
                c.execute('PRAGMA journal_mode=WAL')
            except sqlite3.Error:
                pass
        self.cond = threading.Condition()
        self.owner = None
        self._columns = {}
        self.tran_counter = 0

    def has_tables(self):
        return self.conn.execute("SELECT count(*) FROM sqlite_master WHERE type='table'").fetchone()[0] > 0

    def load_file(self, path):
        with open(path, encoding='utf-8') as f:
            self.conn.executescript(f.read())
        self._columns.clear()

    def table_columns(self, table):
        key = table.upper()
        cols = self._columns.get(key)
        if cols is None:
            cols = {}
            try:
                for row in self.conn.execute('PRAGMA table_info("%s")' % table.replace('"', '""')):
                    cols[row[1].upper()] = row[2]
            except sqlite3.Error:
                pass
            if not cols:
                return None
            self._columns[key] = cols
        return cols

    def schema_changed(self):
        self._columns.clear()

    # one session at a time; a session in a transaction keeps the database
    def acquire(self, session, cancelled=None):
        """True once the session owns the database; False after the lock
        timeout; 'attention' when cancelled() says the client gave up."""
        deadline = time.monotonic() + self.lock_timeout
        with self.cond:
            while self.owner is not None and self.owner is not session:
                left = deadline - time.monotonic()
                if left <= 0:
                    return False
                self.cond.wait(min(left, 0.2))
                if cancelled is not None and cancelled():
                    return 'attention'
            self.owner = session
            return True

    def release(self, session, force=False):
        with self.cond:
            if self.owner is not session:
                return
            if self.conn.in_transaction:
                if not force:
                    return
                try:
                    self.conn.execute('ROLLBACK')
                except sqlite3.Error:
                    pass
            self.owner = None
            self.cond.notify_all()


DB = None


# --------------------------------------------------------------------------
# reading requests
# --------------------------------------------------------------------------

class Reader(object):
    def __init__(self, data, pos=0):
        self.d = data
        self.p = pos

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

    def u32(self):
        return struct.unpack('<I', self.take(4))[0]

    def u64(self):
        return struct.unpack('<Q', self.take(8))[0]

    def b_varchar(self):
        return self.take(2 * self.u8()).decode('utf-16-le', 'replace')

    def us_varchar(self):
        return self.take(2 * self.u16()).decode('utf-16-le', 'replace')

    def eof(self):
        return self.p >= len(self.d)


def skip_all_headers(r):
    start = r.p
    if len(r.d) - start >= 4:
        total = struct.unpack('<I', r.d[start:start + 4])[0]
        if 4 <= total <= len(r.d) - start:
            r.p = start + total


def read_param(r):
    """One RPC parameter: (name, python value, kind for inference)."""
    name = r.b_varchar()
    status = r.u8()
    t = r.u8()
    if t in FIXED_SIZES:
        size = FIXED_SIZES[t]
        raw = r.take(size) if size else None
        return name, status, decode_value(t, raw, size, 0), kind_of_type(t, size)
    if t in (T_INTN, T_BITN, T_FLTN, T_MONEYN, T_DATETIMN, T_GUID):
        maxlen = r.u8()
        n = r.u8()
        raw = r.take(n) if n else None
        return name, status, decode_value(t, raw, n, 0), kind_of_type(t, maxlen)
    if t in (T_DECIMALN, T_NUMERICN, T_DECIMAL, T_NUMERIC):
        r.u8()
        _prec = r.u8()
        scale = r.u8()
        n = r.u8()
        raw = r.take(n) if n else None
        return name, status, decode_value(T_DECIMALN, raw, n, scale), 'float'
    if t == T_DATEN:
        n = r.u8()
        raw = r.take(n) if n else None
        return name, status, decode_value(t, raw, n, 0), 'datetime'
    if t in (T_TIMEN, T_DATETIME2N, T_DATETIMEOFFSETN):
        scale = r.u8()
        n = r.u8()
        raw = r.take(n) if n else None
        return name, status, decode_value(t, raw, n, scale), ('text' if t == T_TIMEN else 'datetime')
    if t in (T_BIGVARCHR, T_BIGCHAR, T_NVARCHAR, T_NCHAR, T_BIGVARBIN, T_BIGBINARY):
        maxlen = r.u16()
        if t in (T_BIGVARCHR, T_BIGCHAR, T_NVARCHAR, T_NCHAR):
            r.take(5)
        if maxlen == 0xFFFF:
            raw = read_plp(r)
        else:
            n = r.u16()
            raw = None if n == 0xFFFF else r.take(n)
        return name, status, decode_value(t, raw, 0, 0), ('binary' if t in (T_BIGVARBIN, T_BIGBINARY) else 'text')
    if t in (T_TEXT, T_NTEXT, T_IMAGE):
        r.u32()
        if t != T_IMAGE:
            r.take(5)
        n = r.u32()
        raw = None if n == 0xFFFFFFFF else r.take(n)
        return name, status, decode_value({T_TEXT: T_BIGVARCHR, T_NTEXT: T_NVARCHAR, T_IMAGE: T_BIGVARBIN}[t],
                                          raw, 0, 0), ('binary' if t == T_IMAGE else 'text')
    if t == T_XML:
        if r.u8():
            r.b_varchar()
            r.b_varchar()
            r.us_varchar()
        raw = read_plp(r)
        if raw is not None and raw[:2] == b'\xff\xfe':
            raw = raw[2:]
        return name, status, decode_value(T_NVARCHAR, raw, 0, 0), 'text'
    raise SqlError('Parameter %s: data type 0x%02X is not supported by the stand-in.' % (name, t), 8016)


def read_plp(r):
    total = r.u64()
    if total == 0xFFFFFFFFFFFFFFFF:
        return None
    chunks = []
    while True:
        n = r.u32()
        if n == 0:
            break
        chunks.append(r.take(n))
    return b''.join(chunks)


def kind_of_type(t, size):
    if t in (T_INTN, T_INT1, T_INT2, T_INT4):
        return 'bigint' if size == 8 else 'int'
    if t == T_INT8:
        return 'bigint'
    if t in (T_BIT, T_BITN):
        return 'bit'
    if t in (T_FLTN, T_FLT4, T_FLT8, T_MONEY, T_MONEY4, T_MONEYN):
        return 'float'
    if t in (T_DATETIME, T_DATETIM4, T_DATETIMN):
        return 'datetime'
    if t == T_GUID:
        return 'guid'
    return None


def decode_value(t, raw, n, scale):
    if raw is None:
        return None
    if t in (T_INT1,) or (t == T_INTN and n == 1):
        return raw[0]
    if t in (T_INT2,) or (t == T_INTN and n == 2):
        return struct.unpack('<h', raw)[0]
    if t in (T_INT4,) or (t == T_INTN and n == 4):
        return struct.unpack('<i', raw)[0]
    if t in (T_INT8,) or (t == T_INTN and n == 8):
        return struct.unpack('<q', raw)[0]
    if t in (T_BIT, T_BITN):
        return 1 if raw[0] else 0
    if t == T_FLT4 or (t == T_FLTN and n == 4):
        return struct.unpack('<f', raw)[0]
    if t == T_FLT8 or (t == T_FLTN and n == 8):
        return struct.unpack('<d', raw)[0]
    if t == T_MONEY4 or (t == T_MONEYN and n == 4):
        return struct.unpack('<i', raw)[0] / 10000.0
    if t == T_MONEY or (t == T_MONEYN and n == 8):
        hi, lo = struct.unpack('<iI', raw)
        return ((hi << 32) | lo) / 10000.0
    if t == T_DATETIME or (t == T_DATETIMN and n == 8):
        return fmt_dt(dec_datetime(raw))
    if t == T_DATETIM4 or (t == T_DATETIMN and n == 4):
        days, mins = struct.unpack('<HH', raw)
        return fmt_dt(EPOCH_1900 + datetime.timedelta(days=days, minutes=mins))
    if t == T_GUID:
        return str(uuid.UUID(bytes_le=bytes(raw)))
    if t == T_DECIMALN:
        v = int.from_bytes(raw[1:], 'little')
        if not raw[0]:
            v = -v
        return v if scale == 0 else v / (10.0 ** scale)
    if t == T_DATEN:
        return fmt_dt(dec_date(raw))
    if t == T_TIMEN:
        td = dec_time(raw, scale)
        return fmt_dt(EPOCH_1900 + td)[11:]
    if t in (T_DATETIME2N, T_DATETIMEOFFSETN):
        tl = len(raw) - 3 - (2 if t == T_DATETIMEOFFSETN else 0)
        dt = dec_date(raw[tl:tl + 3]) + dec_time(raw[:tl], scale)
        if t == T_DATETIMEOFFSETN:
            dt += datetime.timedelta(minutes=struct.unpack('<h', raw[tl + 3:tl + 5])[0])
        return fmt_dt(dt)
    if t in (T_NVARCHAR, T_NCHAR):
        return bytes(raw).decode('utf-16-le', 'replace')
    if t in (T_BIGVARCHR, T_BIGCHAR):
        return bytes(raw).decode('cp1252', 'replace')
    if t in (T_BIGVARBIN, T_BIGBINARY):
        return bytes(raw)
    return bytes(raw)


# --------------------------------------------------------------------------
# a client session
# --------------------------------------------------------------------------

_SPID = [50]
_SPID_LOCK = threading.Lock()


class Session(socketserver.BaseRequestHandler):
    default_database = 'DelPro'

    def setup(self):
        with _SPID_LOCK:
            _SPID[0] += 1
            self.spid = _SPID[0]
        self.packet_size = 4096
        self.database = self.default_database
        self.tran_desc = b'\x00' * 8
        self.sock = self.request
        self.sock.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)
        if VERBOSE:
            log('[%d] connection from %s:%d' % (self.spid, self.client_address[0], self.client_address[1]))

    # ---- packets
    def recv_exact(self, n):
        buf = bytearray()
        while len(buf) < n:
            chunk = self.sock.recv(n - len(buf))
            if not chunk:
                return None
            buf += chunk
        return bytes(buf)

    def read_message(self):
        data = bytearray()
        first_status = None
        ptype = None
        while True:
            hdr = self.recv_exact(8)
            if hdr is None:
                return None
            typ, status, length = struct.unpack('>BBH', hdr[:4])
            if length < 8:
                raise ProtocolError('bad packet length')
            body = self.recv_exact(length - 8)
            if body is None:
                return None
            if ptype is None:
                ptype, first_status = typ, status
            data += body
            if status & ST_EOM:
                return ptype, first_status, bytes(data)

    def send_message(self, payload, ptype=PKT_REPLY):
        size = max(self.packet_size - 8, 504)
        pid = 1
        pos = 0
        chunks = []
        while True:
            part = payload[pos:pos + size]
            pos += size
            last = pos >= len(payload)
            chunks.append(struct.pack('>BBHHBB', ptype, ST_EOM if last else 0, len(part) + 8,
                                      self.spid, pid % 256, 0) + part)
            pid += 1
            if last:
                break
        self.sock.sendall(b''.join(chunks))

    def attention_pending(self):
        """Consume an attention packet that arrived while a request waits."""
        try:
            import select
            readable, _, _ = select.select([self.sock], [], [], 0)
            if not readable:
                return False
            head = self.sock.recv(8, socket.MSG_PEEK)
            if len(head) == 8 and head[0] == PKT_ATTENTION:
                self.recv_exact(struct.unpack('>H', head[2:4])[0])
                return True
        except OSError:
            return True
        return False

    # ---- main loop
    def handle(self):
        try:
            while True:
                msg = self.read_message()
                if msg is None:
                    break
                ptype, status, data = msg
                if status & ST_RESETCONNECTION and not status & ST_RESETCONNECTIONSKIPTRAN:
                    DB.release(self, force=True)
                if ptype == PKT_PRELOGIN:
                    self.send_message(self.prelogin(data))
                elif ptype == PKT_LOGIN7:
                    self.send_message(self.login(data))
                elif ptype in (PKT_SQLBATCH, PKT_RPC):
                    try:
                        reply = self.sql_batch(data) if ptype == PKT_SQLBATCH else self.rpc(data)
                    except Attention:
                        reply = tok_done(TOK_DONE, DONE_ATTN, 0, 0)
                    self.send_message(reply)
                elif ptype == PKT_TRANSMGR:
                    self.send_message(self.transaction(data))
                elif ptype == PKT_ATTENTION:
                    if VERBOSE:
                        log('[%d] attention' % self.spid)
                    self.send_message(tok_done(TOK_DONE, DONE_ATTN, 0, 0))
                else:
                    self.send_message(tok_error('Packet type 0x%02X is not supported by the stand-in.' % ptype,
                                                50000) + tok_done(TOK_DONE, DONE_ERROR, 0, 0))
        except (ConnectionError, OSError, ProtocolError) as e:
            if VERBOSE:
                log('[%d] connection ended: %s' % (self.spid, e))
        finally:
            DB.release(self, force=True)
            if VERBOSE:
                log('[%d] disconnected' % self.spid)

    # ---- login
    def prelogin(self, data):
        r = Reader(data)
        wanted = []
        while not r.eof():
            opt = r.u8()
            if opt == 0xFF:
                break
            r.u16()
            r.u16()
            wanted.append(opt)
        opts = [(0, bytes([SERVER_VERSION[0], SERVER_VERSION[1]]) + struct.pack('>H', SERVER_VERSION[2]) + b'\x00\x00'),
                (1, b'\x02')]                       # ENCRYPT_NOT_SUP
        if 2 in wanted:
            opts.append((2, b'\x00'))              # INSTOPT: instance matches
        if 4 in wanted:
            opts.append((4, b'\x00'))              # MARS off
        head = bytearray()
        body = bytearray()
        offset = len(opts) * 5 + 1
        for opt, val in opts:
            head += struct.pack('>BHH', opt, offset + len(body), len(val))
            body += val
        head.append(0xFF)
        return bytes(head + body)

    def login(self, data):
        if len(data) >= 94:
            packet_size = struct.unpack('<I', data[8:12])[0]
            if 512 <= packet_size <= 32767:
                self.packet_size = packet_size

            def field(off):
                ib, cch = struct.unpack('<HH', data[off:off + 4])
                return data[ib:ib + 2 * cch].decode('utf-16-le', 'replace')
            user = field(40)
            app = field(48)
            db = field(68)
            if db:
                self.database = db
            if VERBOSE:
                log('[%d] login user=%r app=%r database=%r packet size=%d'
                    % (self.spid, user, app, self.database, self.packet_size))
        out = bytearray()
        out += tok_envchange(ENV_DATABASE, b_varchar(self.database), b_varchar('master'))
        out += tok_envchange(ENV_COLLATION, bytes([5]) + COLLATION, b'\x00')
        out += tok_envchange(ENV_LANGUAGE, b_varchar('us_english'), b_varchar(''))
        prog = b_varchar('Microsoft SQL Server')
        ack = bytes([1]) + TDS74 + prog + bytes([SERVER_VERSION[0], SERVER_VERSION[1]]) + \
            struct.pack('>H', SERVER_VERSION[2])
        out += bytes([TOK_LOGINACK]) + struct.pack('<H', len(ack)) + ack
        out += tok_envchange(ENV_PACKETSIZE, b_varchar(str(self.packet_size)), b_varchar(str(self.packet_size)))
        out += tok_done(TOK_DONE, DONE_FINAL, 0, 0)
        return bytes(out)

    # ---- requests
    def sql_batch(self, data):
        r = Reader(data)
        skip_all_headers(r)
        text = data[r.p:].decode('utf-16-le', 'replace')
        out, _ = self.run_sql(text, {}, {}, rpc=False)
        return out

    def rpc(self, data):
        r = Reader(data)
        skip_all_headers(r)
        out = bytearray()
        while not r.eof():
            try:
                n = r.u16()
                if n == 0xFFFF:
                    proc_id = r.u16()
                    proc = {10: 'sp_executesql'}.get(proc_id, 'procedure #%d' % proc_id)
                else:
                    proc = r.take(2 * n).decode('utf-16-le', 'replace')
                r.u16()   # option flags
                params = []
                while not r.eof() and r.d[r.p] not in (0x80, 0xFF, 0xFE):
                    params.append(read_param(r))
            except SqlError as e:
                return bytes(out) + tok_error(str(e), e.number, e.severity) + tok_done(TOK_DONEPROC, DONE_ERROR, 0, 0)
            more = False
            if not r.eof() and r.d[r.p] in (0x80, 0xFF):
                r.p += 1
                more = True
            elif not r.eof():
                r.p = len(r.d)
            more_flag = DONE_MORE if more else 0
            pname = proc.lower().split('.')[-1].strip('[]')
            if pname == 'sp_executesql':
                stmt = params[0][2] if params else ''
                values, kinds = {}, {}
                for name, _status, value, kind in params[2:]:
                    key = param_key(name)
                    values[key] = value
                    kinds[key] = kind
                body, ok = self.run_sql(stmt or '', values, kinds, rpc=True)
                out += body
                out += struct.pack('<Bi', TOK_RETURNSTATUS, 0 if ok else 1)
                out += tok_done(TOK_DONEPROC, (0 if ok else DONE_ERROR) | more_flag, 0, 0)
            else:
                if VERBOSE:
                    log('[%d] RPC %s: not supported' % (self.spid, proc))
                out += tok_error("Could not find stored procedure '%s'." % proc, 2812, 16)
                out += tok_done(TOK_DONEPROC, DONE_ERROR | more_flag, 0, 0)
        return bytes(out)

    def transaction(self, data):
        r = Reader(data)
        skip_all_headers(r)
        req = r.u16()
        out = bytearray()
        try:
            if req == 5:     # TM_BEGIN_XACT
                if not DB.acquire(self):
                    raise SqlError('Lock request time out period exceeded.', 1222)
                try:
                    DB.conn.execute('BEGIN')
                except sqlite3.Error as e:
                    DB.release(self)
                    raise sqlite_error(e)
                out += self.tran_begun()
                what = 'begin'
            elif req in (7, 8):   # TM_COMMIT_XACT, TM_ROLLBACK_XACT
                name = ''
                flags = 0
                if not r.eof():
                    name = r.b_varchar()
                if not r.eof():
                    flags = r.u8()
                if DB.owner is self and DB.conn.in_transaction:
                    if req == 8 and name:
                        DB.conn.execute('ROLLBACK TO "%s"' % name.replace('"', '""'))
                    else:
                        DB.conn.execute('COMMIT' if req == 7 else 'ROLLBACK')
                        out += self.tran_ended(req == 7)
                what = 'commit' if req == 7 else 'rollback'
                if flags & 1:    # begin a new transaction right away
                    DB.conn.execute('BEGIN')
                    out += self.tran_begun()
                DB.release(self)
            elif req == 9:   # TM_SAVE_XACT
                name = r.b_varchar()
                if DB.owner is self:
                    DB.conn.execute('SAVEPOINT "%s"' % name.replace('"', '""'))
                what = 'save ' + name
            else:
                raise SqlError('Transaction manager request %d is not supported by the stand-in.' % req, 50000)
            if VERBOSE:
                log('[%d] transaction %s' % (self.spid, what))
            out += tok_done(TOK_DONE, DONE_FINAL, 0, 0)
        except sqlite3.Error as e:
            err = sqlite_error(e)
            out += tok_error(str(err), err.number, err.severity) + tok_done(TOK_DONE, DONE_ERROR, 0, 0)
        except SqlError as e:
            out += tok_error(str(e), e.number, e.severity) + tok_done(TOK_DONE, DONE_ERROR, 0, 0)
        return bytes(out)

    def tran_begun(self):
        DB.tran_counter += 1
        self.tran_desc = struct.pack('<Q', DB.tran_counter)
        return tok_envchange(ENV_BEGINTRAN, bytes([8]) + self.tran_desc, b'\x00')

    def tran_ended(self, committed):
        return tok_envchange(ENV_COMMITTRAN if committed else ENV_ROLLBACKTRAN, b'\x00', bytes([8]) + self.tran_desc)

    # ---- statements
    def run_sql(self, text, values, kinds, rpc):
        """Run a batch; returns (tokens, ok)."""
        done_tok = TOK_DONEINPROC if rpc else TOK_DONE
        out = bytearray()
        try:
            stmts = split_batch(tokenize(text))
        except Exception as e:   # pragma: no cover - tokenizer is total
            stmts = []
            out += tok_error('Could not parse the batch: %s' % e, 102, 15)
            return bytes(out) + tok_done(TOK_DONEPROC if rpc else TOK_DONE, DONE_ERROR, 0, 0), False
        if not stmts:
            if not rpc:
                out += tok_done(TOK_DONE, DONE_FINAL, 0, 0)
            return bytes(out), True
        got = DB.acquire(self, self.attention_pending)
        if got == 'attention':
            if VERBOSE:
                log('[%d] attention while waiting for another session\'s transaction' % self.spid)
            raise Attention()
        if not got:
            if VERBOSE:
                log('[%d] lock wait timed out' % self.spid)
            out += tok_error('Lock request time out period exceeded.', 1222, 16)
            return bytes(out) + tok_done(done_tok, DONE_ERROR, 0, 0), False
        ok = True
        try:
            for idx, st in enumerate(stmts):
                last = idx == len(stmts) - 1
                more = DONE_MORE if (rpc or not last) else 0
                was_in_tran = DB.conn.in_transaction
                try:
                    kind, names, rows, count, curcmd, sqltext = self.exec_one(st, values, kinds)
                except SqlError as e:
                    ok = False
                    if VERBOSE:
                        log('[%d] %s -> error %d: %s' % (self.spid, oneline(st), e.number, e))
                    out += tok_error(str(e), e.number, e.severity, e.state)
                    out += tok_done(done_tok, DONE_ERROR | (DONE_MORE if rpc else 0), 0, 0)
                    break
                now_in_tran = DB.conn.in_transaction
                if not was_in_tran and now_in_tran:
                    out += self.tran_begun()
                elif was_in_tran and not now_in_tran:
                    out += self.tran_ended(sqltext.lstrip().upper().startswith(('COMMIT', 'END')))
                if kind == 'rows':
                    out += encode_result(names, rows, self._inferred)
                    out += tok_done(done_tok, more | DONE_COUNT, CMD_SELECT, len(rows))
                    if VERBOSE:
                        log('[%d] %s%s -> %d row(s)' % (self.spid, oneline(st), fmt_params(values, sqltext), len(rows)))
                elif kind == 'count':
                    out += tok_done(done_tok, more | DONE_COUNT, curcmd, count)
                    if VERBOSE:
                        log('[%d] %s%s -> %d row(s) affected' % (self.spid, oneline(st), fmt_params(values, sqltext), count))
                else:
                    out += tok_done(done_tok, more, curcmd, 0)
                    if VERBOSE:
                        log('[%d] %s -> ok' % (self.spid, oneline(st)))
        finally:
            DB.release(self)
        return bytes(out), ok

    def exec_one(self, st, values, kinds):
        self._inferred = None
        s = sig(st)
        first = s[0].up if s[0].kind == 'word' else ''
        second = s[1] if len(s) > 1 else None
        # session settings and the like: accepted, nothing to do
        if first in ('SET', 'USE', 'PRINT') and not (first == 'SET' and second is not None and second.kind == 'var'):
            return 'none', None, None, 0, 0, ''
        try:
            sqltext = translate(st, self)
        except SqlError:
            raise
        except Exception as e:
            raise SqlError('Could not translate the statement: %s' % e, 102, 15)
        try:
            cur = DB.conn.execute(sqltext, values)
            if cur.description is not None:
                rows = cur.fetchall()
                names = [d[0] for d in cur.description]
                if first in ('SELECT', 'WITH', '('):
                    try:
                        self._inferred = Inference(DB, kinds).select_kinds(st)
                    except Exception:
                        self._inferred = None
                    if self._inferred is not None and len(self._inferred) != len(names):
                        self._inferred = None
                return 'rows', names, rows, len(rows), CMD_SELECT, sqltext
            if first in ('CREATE', 'DROP', 'ALTER'):
                DB.schema_changed()
            if first in ('INSERT', 'UPDATE', 'DELETE', 'REPLACE', 'MERGE'):
                curcmd = {'INSERT': CMD_INSERT, 'REPLACE': CMD_INSERT, 'UPDATE': CMD_UPDATE,
                          'DELETE': CMD_DELETE}.get(first, 0)
                return 'count', None, None, max(cur.rowcount, 0), curcmd, sqltext
            return 'none', None, None, 0, 0, sqltext
        except sqlite3.Error as e:
            err = sqlite_error(e)
            raise err
        except (ValueError, TypeError, OverflowError) as e:
            raise SqlError(str(e), 50000)


def oneline(st):
    s = ' '.join(''.join(t.text for t in st).split())
    return s if len(s) <= 300 else s[:297] + '...'


def fmt_params(values, sqltext):
    if not values:
        return ''
    used = [k for k in values if (':' + k) in sqltext]
    if not used:
        return ''
    def short(v):
        r = repr(v)
        return r if len(r) <= 80 else r[:60] + '...(%d chars)' % len(v if isinstance(v, (str, bytes)) else r)
    return ' [' + ', '.join('@%s=%s' % (k, short(values[k])) for k in used) + ']'


# --------------------------------------------------------------------------
# main
# --------------------------------------------------------------------------

class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True
    block_on_close = False


def main(argv=None):
    global DB, VERBOSE
    ap = argparse.ArgumentParser(description="Stand-in for the farm's DelPro SQL Server (TDS 7.4 on SQLite).")
    ap.add_argument('--host', default='127.0.0.1', help='address to listen on (default 127.0.0.1)')
    ap.add_argument('--port', type=int, default=1433, help='TCP port (default 1433; 0 picks a free one)')
    ap.add_argument('--db', default=':memory:', help='SQLite database file (default: in memory)')
    ap.add_argument('--schema', default=os.path.join(HERE, 'schema.sql'),
                    help='SQL run at start when the database has no tables (default: schema.sql beside this file)')
    ap.add_argument('--no-schema', action='store_true', help='start with an empty database')
    ap.add_argument('--sample', default=None,
                    help='SQL run after the schema when the database was empty (e.g. sample.sql)')
    ap.add_argument('--database', default='DelPro', help='database name reported when the client names none')
    ap.add_argument('--lock-timeout', type=float, default=25.0,
                    help='seconds a session waits for another one\'s open transaction before error 1222 '
                         '(default 25, under the client\'s 30 s command timeout)')
    ap.add_argument('--verbose', '-v', action='store_true', help='log one line per statement to stderr')
    args = ap.parse_args(argv)
    VERBOSE = args.verbose

    DB = Database(args.db, args.lock_timeout)
    if DB.has_tables():
        log('sqlserver: %s already has tables; schema and sample not loaded' % args.db)
    else:
        if args.schema and not args.no_schema:
            DB.load_file(args.schema)
            if VERBOSE:
                log('sqlserver: loaded %s' % args.schema)
        if args.sample:
            DB.load_file(args.sample)
            if VERBOSE:
                log('sqlserver: loaded %s' % args.sample)

    Session.default_database = args.database
    server = Server((args.host, args.port), Session)
    host, port = server.server_address[:2]
    stop = threading.Event()

    def on_signal(signum, frame):
        stop.set()
    signal.signal(signal.SIGTERM, on_signal)
    signal.signal(signal.SIGINT, on_signal)

    thread = threading.Thread(target=server.serve_forever, kwargs={'poll_interval': 0.2}, daemon=True)
    thread.start()
    log('sqlserver: DelPro stand-in listening on %s:%d (db %s)' % (host, port, args.db))
    try:
        while not stop.wait(0.5):
            pass
    finally:
        server.shutdown()
        server.server_close()
        try:
            with DB.cond:
                if DB.conn.in_transaction:
                    DB.conn.execute('ROLLBACK')
                DB.conn.close()
        except sqlite3.Error:
            pass
        log('sqlserver: stopped')
    return 0


if __name__ == '__main__':
    sys.exit(main())
