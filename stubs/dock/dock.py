#!/usr/bin/env python3
"""Stand-in for the ELVALIX server (the "dock"), for tests and manual runs.

The farm's client service (namespace daldenia.Dock) keeps a TLS connection to
this server and exchanges JSON messages framed as
    {length of the JSON text in UTF-16 code units}{JSON text}##EOD##
in both directions. Each message is an object with the header keys rid, type
(query/response), action, time, token, success and payload.

This stand-in:
  * makes a key and a self-signed certificate for CN/SAN "localhost" and has
    Mono trust it (cert-sync --user), so that the client's SslStream sees
    SslPolicyErrors.None;
  * answers each client query by its action from the state it keeps
    (associations, the last alarm time, the performance stamps), and adds the
    SSH key it receives to the sshd stand-in's authorized keys;
  * logs every message it receives as one JSON line;
  * can end a connection, unanswered, at the first query of an action
    (--close-on), as a server lost in the middle of a query;
  * on a control port, forwards server queries ({"action", "payload"}) to the
    connected client and writes back the client's response as one line
    (stubs/dock/control is a command line for it).

Python 3 standard library only. Run with --help for the options.
"""

import argparse
import datetime as dt
import fcntl
import json
import os
import pwd
import re
import secrets
import signal
import socket
import ssl
import subprocess
import sys
import tempfile
import threading

EOD = "##EOD##"
FRAME_RE = re.compile(r"^(\d+)(.*)$", re.S)
ACTIONS_WITHOUT_TOKEN = ("association", "authentication")
AUTHORIZED_KEYS = "/home/elvalix/.ssh/authorized_keys"   # of the sshd stand-in
SSH_USER = "elvalix"
CONTROL_TIMEOUT = 30.0    # seconds a server query waits for the client's response


def log(text):
    sys.stderr.write("dock: %s\n" % text)
    sys.stderr.flush()


# --------------------------------------------------------------------------
# Dates

def parse_date(value):
    """An ISO 8601 date as the client sends it (…Z) as an aware UTC datetime."""
    d = dt.datetime.fromisoformat(str(value).strip().replace("Z", "+00:00"))
    if d.tzinfo is None:
        d = d.replace(tzinfo=dt.timezone.utc)
    return d.astimezone(dt.timezone.utc)


def format_date(d):
    """ISO 8601 in UTC with milliseconds and a Z, the form Json.NET parses into DateTime."""
    d = d.astimezone(dt.timezone.utc)
    return d.strftime("%Y-%m-%dT%H:%M:%S.") + "%03dZ" % (d.microsecond // 1000)


def floor_date(d, seconds):
    epoch = dt.datetime(1970, 1, 1, tzinfo=dt.timezone.utc)
    total = int((d - epoch).total_seconds())
    return epoch + dt.timedelta(seconds=total - total % seconds)


# --------------------------------------------------------------------------
# Framing

def encode_frame(message):
    text = json.dumps(message, ensure_ascii=True, separators=(",", ":"))
    return ("%d%s%s" % (len(text), text, EOD)).encode("ascii")


def decode_frame(raw):
    """The message of a frame (without its ##EOD##), None when it is malformed."""
    m = FRAME_RE.match(raw)
    # the length counts UTF-16 code units, as C#'s string.Length does
    if not m or int(m.group(1)) != len(m.group(2).encode("utf-16-le")) // 2:
        return None
    try:
        message = json.loads(m.group(2))
    except ValueError:
        return None
    return message if isinstance(message, dict) else None


# --------------------------------------------------------------------------
# Certificate and Mono trust store

def make_certificate(cert_dir):
    """Makes (or reuses, while valid for a day more) key.pem and cert.pem for localhost."""
    os.makedirs(cert_dir, exist_ok=True)
    key = os.path.join(cert_dir, "key.pem")
    cert = os.path.join(cert_dir, "cert.pem")
    if os.path.exists(key) and os.path.exists(cert) and subprocess.run(
            ["openssl", "x509", "-in", cert, "-noout", "-checkend", "86400"],
            stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL).returncode == 0:
        return key, cert
    # A unique OU keeps each stand-in certificate's subject (and the BTLS
    # store's file name, a subject hash) distinct from any other's.
    subject = "/O=ELVALIX dock stand-in/OU=%s/CN=localhost" % secrets.token_hex(6)
    r = subprocess.run(
        ["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-sha256",
         "-days", "825", "-keyout", key, "-out", cert, "-subj", subject,
         "-addext", "subjectAltName=DNS:localhost,IP:127.0.0.1",
         "-addext", "basicConstraints=critical,CA:TRUE",
         "-addext", "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign",
         "-addext", "extendedKeyUsage=serverAuth"],
        stdout=subprocess.PIPE, stderr=subprocess.STDOUT, text=True)
    if r.returncode != 0:
        raise SystemExit("openssl failed:\n" + r.stdout)
    os.chmod(key, 0o600)
    log("made certificate %s (%s)" % (cert, subject))
    return key, cert


def mono_trusted_certificates(mono_dir):
    """The certificates (DER) in Mono's user trust stores: DER files in
    certs/Trust, PEM files in new-certs/Trust."""
    ders = []
    for store in ("certs", "new-certs"):
        folder = os.path.join(mono_dir, store, "Trust")
        for name in os.listdir(folder) if os.path.isdir(folder) else []:
            if not os.path.isfile(os.path.join(folder, name)):
                continue
            with open(os.path.join(folder, name), "rb") as f:
                data = f.read()
            if b"-----BEGIN CERTIFICATE-----" in data:
                for block in re.findall(r"-----BEGIN CERTIFICATE-----.*?-----END CERTIFICATE-----",
                                        data.decode("ascii", "replace"), re.S):
                    ders.append(ssl.PEM_cert_to_DER_cert(block))
            else:
                ders.append(data)
    return ders


def trust_in_mono(cert_path):
    """Adds the certificate to Mono's user trust stores with cert-sync --user.
    cert-sync makes the stores match the bundle it is given: the bundle holds
    what they already trust plus ours, so that nothing else is lost."""
    mono_dir = os.path.join(os.path.expanduser("~"), ".config", ".mono")
    os.makedirs(mono_dir, exist_ok=True)
    with open(cert_path) as f:
        ours = ssl.PEM_cert_to_DER_cert(f.read())
    lock = os.open(os.path.join(mono_dir, ".elvalix-dock.lock"), os.O_CREAT | os.O_RDWR, 0o600)
    try:
        fcntl.flock(lock, fcntl.LOCK_EX)    # another stand-in may be updating the stores
        trusted = mono_trusted_certificates(mono_dir)
        if ours in trusted:
            return
        with tempfile.NamedTemporaryFile("w", suffix=".pem", delete=False) as bundle:
            for der in dict.fromkeys(trusted + [ours]):
                bundle.write(ssl.DER_cert_to_PEM_cert(der))
        try:
            r = subprocess.run(["cert-sync", "--quiet", "--user", bundle.name],
                               stdout=subprocess.PIPE, stderr=subprocess.STDOUT, text=True)
        finally:
            os.unlink(bundle.name)
        if r.returncode != 0:
            raise SystemExit("cert-sync failed:\n" + r.stdout)
        log("certificate trusted by Mono (user stores under %s)" % mono_dir)
    finally:
        os.close(lock)


# --------------------------------------------------------------------------
# State

class State:
    """What the server knows. Associations persist in --state FILE."""

    def __init__(self, args):
        self.args = args
        self.lock = threading.RLock()
        self.clusters = {}
        for c in args.cluster or []:
            cid, _, secret = c.rpartition(":")   # the client splits "id:secret" the same greedy way
            self.clusters[cid] = secret
        now = self.now()
        self.associations = {}      # uuid -> {tokenId, tokenSecret, label}
        if args.state and os.path.exists(args.state):
            with open(args.state) as f:
                self.associations = json.load(f).get("associations", {})
        self.last_alarm = None      # the last alarm time received
        self.alarm_start = parse_date(args.alarm_start) if args.alarm_start else now - dt.timedelta(days=7)
        self.chunk_stamp = parse_date(args.chunk_stamp) if args.chunk_stamp else \
            floor_date(now - dt.timedelta(hours=3), 3600)
        self.full_history_stamp = parse_date(args.full_history_stamp) if args.full_history_stamp else \
            floor_date(now - dt.timedelta(days=3), 86400)
        self.last_intervals = json.loads(args.last_intervals)

    def now(self):
        return dt.datetime.now(dt.timezone.utc) + dt.timedelta(seconds=self.args.clock_offset)

    def save(self):
        if self.args.state:
            tmp = self.args.state + ".tmp"
            with open(tmp, "w") as f:
                json.dump({"associations": self.associations}, f, indent=1)
            os.replace(tmp, self.args.state)


class Refusal(Exception):
    """A query answered with success false and this reason."""


# --------------------------------------------------------------------------
# Query handlers: each returns the response payload, or raises Refusal

class Handlers:
    def __init__(self, state):
        self.state = state

    def association(self, conn, p):
        st = self.state
        cid, secret = str(p["clusterTokenId"]), str(p["clusterTokenSecret"])
        if cid not in st.clusters or not secrets.compare_digest(st.clusters[cid], secret):
            raise Refusal("unknownCluster")
        entry = {"tokenId": secrets.token_hex(16), "tokenSecret": secrets.token_hex(32), "label": p.get("label")}
        with st.lock:
            st.associations[str(p["uuid"]).strip()] = entry
            st.save()
        return {"tokenId": entry["tokenId"], "tokenSecret": entry["tokenSecret"]}

    def authentication(self, conn, p):
        with self.state.lock:
            entry = self.state.associations.get(str(p["uuid"]))
        if entry is None:
            raise Refusal("unknownClient")
        if entry["tokenId"] != str(p["tokenId"]) or \
                not secrets.compare_digest(entry["tokenSecret"], str(p["tokenSecret"])):
            raise Refusal("invalidToken")
        conn.token = secrets.token_hex(24)
        return {"token": conn.token}

    def nothing(self, conn, p):
        return {}

    def alarm_info(self, conn, p):
        with self.state.lock:
            return {"lastAlarmAt": format_date(self.state.last_alarm or self.state.alarm_start)}

    def alarm_collect(self, conn, p):
        times = [parse_date(a["throwAt"]) for a in p["alarms"]]
        with self.state.lock:
            if self.state.last_alarm:
                times.append(self.state.last_alarm)
            self.state.last_alarm = max(times, default=None)
        return {}

    def performance_info(self, conn, p):
        with self.state.lock:
            return {"chunkStamp": format_date(self.state.chunk_stamp),
                    "fullHistoryStamp": format_date(self.state.full_history_stamp),
                    "lastIntervals": self.state.last_intervals}

    def chunk_collect(self, conn, p):
        with self.state.lock:
            self.state.chunk_stamp = max(self.state.chunk_stamp, parse_date(p["lastAt"]))
        return {}

    def history_collect(self, conn, p):
        with self.state.lock:
            self.state.full_history_stamp = max(self.state.full_history_stamp, parse_date(p["lastAt"]))
        return {}

    def backup_demand(self, conn, p):
        return {"demandResult": "accepted"}

    def ssh_set_key(self, conn, p):
        """Adds the key to the sshd stand-in's authorized keys, once."""
        key = str(p["pubKey"]).strip()
        with self.state.lock:
            folder = os.path.dirname(AUTHORIZED_KEYS)
            os.makedirs(folder, mode=0o700, exist_ok=True)
            known = []
            if os.path.exists(AUTHORIZED_KEYS):
                with open(AUTHORIZED_KEYS) as f:
                    known = [line.split()[:2] for line in f if line.strip()]
            if key.split()[:2] not in known:
                with open(AUTHORIZED_KEYS, "a") as f:
                    f.write(key + "\n")
            os.chmod(AUTHORIZED_KEYS, 0o600)
            user = pwd.getpwnam(SSH_USER)
            for path in (folder, AUTHORIZED_KEYS):
                os.chown(path, user.pw_uid, user.pw_gid)
        return {}

    def table(self):
        return {
            "association": self.association,
            "authentication": self.authentication,
            "ping": self.nothing,
            "client.stop": self.nothing,
            "equipment.sync": self.nothing,
            "statement.alarm.info": self.alarm_info,
            "statement.alarm.collect": self.alarm_collect,
            "statement.performance.info": self.performance_info,
            "statement.performance.chunk.collect": self.chunk_collect,
            "statement.performance.full-history.collect": self.history_collect,
            "statement.performance.full-last.sync": self.nothing,
            "statement.parameter.collect": self.nothing,
            "statement.counter.sync": self.nothing,
            "backup.demand": self.backup_demand,
            "backup.end": self.nothing,
            "ssh.set-key": self.ssh_set_key,
        }


# --------------------------------------------------------------------------
# Connections

class Connection:
    def __init__(self, server, sock, peer):
        self.server = server
        self.sock = sock
        self.peer = peer
        self.write_lock = threading.Lock()
        self.token = None
        self.closed = threading.Event()

    def send(self, message):
        with self.write_lock:
            self.sock.sendall(encode_frame(message))

    def close(self):
        self.closed.set()
        try:
            self.sock.close()
        except OSError:
            pass

    def serve(self):
        pending = b""
        try:
            while True:
                data = self.sock.recv(65536)
                if not data:
                    break
                *frames, pending = (pending + data).split(EOD.encode())
                for raw in frames:
                    if not raw:
                        continue
                    message = decode_frame(raw.decode("utf-8", "replace"))
                    if message is None:
                        log("bad frame from %s: %.300s" % (self.peer, raw))
                        continue
                    self.server.log_message(message)
                    self.server.on_message(self, message)
        except (OSError, ssl.SSLError) as e:
            log("connection %s: %s" % (self.peer, e))
        finally:
            self.close()
            self.server.on_close(self)


class DockServer:
    def __init__(self, args):
        self.state = State(args)
        self.handlers = Handlers(self.state).table()
        self.log_lock = threading.Lock()
        self.conn_lock = threading.Lock()
        self.connections = []
        self.rid_lock = threading.Lock()
        self.next_rid = 0
        self.pending = {}          # rid -> [event, response, connection]
        self.close_on = list(args.close_on)   # actions whose first query ends the connection, unanswered
        self.log_file = open(args.log, "a", buffering=1, encoding="utf-8") if args.log != "-" else sys.stdout

    def log_message(self, message):
        with self.log_lock:
            self.log_file.write(json.dumps(message, ensure_ascii=True, separators=(",", ":")) + "\n")
            self.log_file.flush()

    def response(self, rid, success, action, payload):
        return {"rid": rid, "type": "response", "success": success, "action": action,
                "time": format_date(self.state.now()), "payload": payload}

    def on_message(self, conn, message):
        rid = message.get("rid")
        if message.get("type") == "response":
            with self.rid_lock:
                waiting = self.pending.get(rid)
            if waiting is not None:
                waiting[1] = message
                waiting[0].set()
            return
        action = message.get("action")
        if action in self.close_on:
            self.close_on.remove(action)
            log("closing %s at %s, unanswered" % (conn.peer, action))
            conn.close()
            return
        try:
            handler = self.handlers.get(action)
            if handler is None:
                raise Refusal("unknownAction")
            if action not in ACTIONS_WITHOUT_TOKEN and (conn.token is None or message.get("token") != conn.token):
                raise Refusal("authenticationRequired")
            response = self.response(rid, True, action, handler(conn, message.get("payload") or {}))
        except Refusal as r:
            response = self.response(rid, False, action, {"reason": str(r)})
        except Exception as e:     # a query the stand-in cannot read: answer and say it
            log("handler %s failed: %r" % (action, e))
            response = self.response(rid, False, action, {"reason": "serverError", "error": str(e)})
        try:
            conn.send(response)
        except OSError as e:
            log("cannot answer %s: %s" % (action, e))

    def on_close(self, conn):
        with self.conn_lock:
            self.connections.remove(conn)
        with self.rid_lock:
            for waiting in self.pending.values():
                if waiting[2] is conn:
                    waiting[0].set()

    def server_query(self, action, payload, timeout):
        """Sends a server query to the client (the last authenticated one); its response."""
        with self.conn_lock:
            live = [c for c in self.connections if not c.closed.is_set()]
        if not live:
            return {"error": "noClient", "action": action}
        conn = ([c for c in live if c.token] or live)[-1]
        with self.rid_lock:
            self.next_rid += 1
            rid = self.next_rid
            waiting = [threading.Event(), None, conn]
            self.pending[rid] = waiting
        try:
            conn.send({"rid": rid, "type": "query", "action": action,
                       "time": format_date(self.state.now()), "payload": payload})
            if not waiting[0].wait(timeout):
                return {"error": "timeout", "rid": rid, "action": action}
            if waiting[1] is None:
                return {"error": "disconnected", "rid": rid, "action": action}
            return waiting[1]
        except OSError as e:
            return {"error": "sendFailed", "rid": rid, "action": action, "detail": str(e)}
        finally:
            with self.rid_lock:
                self.pending.pop(rid, None)

    def control_request(self, request):
        return self.server_query(request["action"], request.get("payload") or {}, CONTROL_TIMEOUT)

    # -- sockets
    def accept(self, lsock, serve):
        while True:
            try:
                sock, peer = lsock.accept()
            except OSError:
                continue
            threading.Thread(target=serve, args=(sock, peer), daemon=True).start()

    def serve_tls(self, sock, peer, ctx):
        try:
            sock.settimeout(30)
            tls = ctx.wrap_socket(sock, server_side=True)
            tls.settimeout(None)
        except (OSError, ssl.SSLError) as e:
            # A bare connect-and-close (a port probe) is not worth a line.
            if not isinstance(e, (ssl.SSLEOFError, ConnectionResetError)):
                log("TLS handshake with %s:%s failed: %s" % (peer[0], peer[1], e))
            sock.close()
            return
        conn = Connection(self, tls, peer)
        with self.conn_lock:
            self.connections.append(conn)
        log("client connected from %s:%s" % peer[:2])
        conn.serve()
        log("client %s:%s disconnected" % peer[:2])

    def serve_control(self, sock, peer):
        """One JSON request a line, one JSON answer a line."""
        try:
            with sock, sock.makefile("rwb") as f:
                for line in f:
                    if not line.strip():
                        continue
                    try:
                        out = self.control_request(json.loads(line))
                    except (ValueError, KeyError, TypeError, AttributeError) as e:
                        out = {"error": "badRequest", "detail": str(e)}
                    f.write((json.dumps(out, ensure_ascii=True, separators=(",", ":")) + "\n").encode("ascii"))
                    f.flush()
        except OSError:
            pass


def listen(family, address, port):
    s = socket.socket(family, socket.SOCK_STREAM)
    s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    if family == socket.AF_INET6:
        s.setsockopt(socket.IPPROTO_IPV6, socket.IPV6_V6ONLY, 1)
    s.bind((address, port))
    s.listen(16)
    return s


def main():
    ap = argparse.ArgumentParser(description="Stand-in for the ELVALIX server (dock): TLS, framed JSON.")
    ap.add_argument("--port", type=int, default=4443, help="TLS port on localhost (default 4443)")
    ap.add_argument("--control-port", type=int, default=4444, help="control port on 127.0.0.1 (default 4444)")
    ap.add_argument("--cert-dir", default=os.path.join(tempfile.gettempdir(), "elvalix-dock-cert"),
                    help="where key.pem/cert.pem are made and reused (default /tmp/elvalix-dock-cert)")
    ap.add_argument("--cluster", action="append", metavar="ID:SECRET",
                    help="a cluster key clients may associate with (repeatable)")
    ap.add_argument("--state", help="JSON file where associations persist (default: none, memory only)")
    ap.add_argument("--log", default="-", help="file receiving one JSON line per received message "
                                               "(default - = stdout)")
    ap.add_argument("--clock-offset", type=float, default=0.0,
                    help="seconds added to the server's clock (default 0)")
    ap.add_argument("--alarm-start", help="lastAlarmAt before any alarm arrives (ISO 8601; default 7 days ago)")
    ap.add_argument("--chunk-stamp", help="start chunkStamp (ISO 8601; default 3 h ago, on the hour)")
    ap.add_argument("--full-history-stamp",
                    help="start fullHistoryStamp (ISO 8601; default 3 days ago, at 00:00 UTC)")
    ap.add_argument("--last-intervals", default='[{"name": "day", "interval": 86400, "offset": 0}]',
                    help="JSON list of {name, interval (s), offset (s)} (default: one 24 h interval 'day')")
    ap.add_argument("--close-on", action="append", default=[], metavar="ACTION",
                    help="close the connection, unanswered, at the first query of this action (repeatable)")
    args = ap.parse_args()

    server = DockServer(args)
    key, cert = make_certificate(args.cert_dir)
    trust_in_mono(cert)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(cert, key)

    tls_socks = [listen(socket.AF_INET, "127.0.0.1", args.port)]
    try:
        tls_socks.append(listen(socket.AF_INET6, "::1", args.port))
    except OSError:
        pass    # no IPv6 loopback here: IPv4 is enough
    for s in tls_socks:
        threading.Thread(target=server.accept, args=(s, lambda sock, peer: server.serve_tls(sock, peer, ctx)),
                         daemon=True).start()
    control = listen(socket.AF_INET, "127.0.0.1", args.control_port)
    threading.Thread(target=server.accept, args=(control, server.serve_control), daemon=True).start()
    log("listening: TLS localhost:%d, control 127.0.0.1:%d, clusters %s"
        % (args.port, args.control_port, ", ".join(sorted(server.state.clusters)) or "none"))

    try:
        while True:
            signal.pause()
    except KeyboardInterrupt:
        pass
    return 0


if __name__ == "__main__":
    sys.exit(main())
