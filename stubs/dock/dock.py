#!/usr/bin/env python3
"""Stand-in for the ELVALIX server (the "dock"), for tests and manual runs.

The farm's client service (namespace daldenia.Dock) keeps a TLS connection to
this server and exchanges JSON messages framed as
    {length of the JSON text in UTF-16 code units}{JSON text}##EOD##
in both directions. Each message is an object with the header keys rid, type
(query/response), action, version, time, token, success and payload.

This stand-in:
  * makes a key and a self-signed certificate for CN/SAN "localhost" and has
    Mono trust it (cert-sync --user), so that the client's SslStream sees
    SslPolicyErrors.None;
  * answers each client query by its action from the state it keeps
    (associations, equipment, alarms, performances, parameters, counters,
    backups, SSH keys);
  * logs every message it receives as one JSON line;
  * on a control port, forwards server queries ({"action", "payload"}) to the
    connected client and writes back the client's response as one line
    ({"control": "state"} / {"control": "status"} answer with its state / its
    connections instead; stubs/dock/control is a command line for it);

Python 3 standard library only. Run with --help for the options.
"""

import argparse
import base64
import binascii
import datetime as dt
import fcntl
import hashlib
import json
import os
import pwd
import re
import secrets
import shutil
import signal
import socket
import ssl
import subprocess
import sys
import tempfile
import threading
import codecs

EOD = "##EOD##"
FRAME_RE = re.compile(r"^(\d+)(.*)$", re.S)
SERVER_ACTIONS_NEED_NO_TOKEN = ("association", "authentication")


# --------------------------------------------------------------------------
# Dates

def utcnow():
    return dt.datetime.now(dt.timezone.utc)


def parse_date(value):
    """Parse an ISO 8601 date as the client sends it (…Z) into an aware UTC datetime."""
    if isinstance(value, dt.datetime):
        d = value
    else:
        text = str(value).strip()
        if text.endswith("Z") or text.endswith("z"):
            text = text[:-1] + "+00:00"
        d = dt.datetime.fromisoformat(text)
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

def utf16_length(text):
    """Length of a string as C# counts it (UTF-16 code units)."""
    return len(text.encode("utf-16-le")) // 2


def encode_frame(message):
    text = json.dumps(message, ensure_ascii=True, separators=(",", ":"))
    return ("%d%s%s" % (len(text), text, EOD)).encode("ascii")


class FrameDecoder:
    """Splits the incoming byte stream into messages (dicts)."""

    def __init__(self):
        self.decoder = codecs.getincrementaldecoder("utf-8")(errors="replace")
        self.pending = ""

    def feed(self, data):
        """Returns a list of (message or None, error or None, raw text)."""
        self.pending += self.decoder.decode(data)
        out = []
        while True:
            idx = self.pending.find(EOD)
            if idx < 0:
                break
            raw, self.pending = self.pending[:idx], self.pending[idx + len(EOD):]
            if raw == "":
                continue
            out.append(self.parse(raw))
        return out

    @staticmethod
    def parse(raw):
        m = FRAME_RE.match(raw)
        if not m:
            return None, "badFrame: no length prefix", raw
        length, text = int(m.group(1)), m.group(2)
        if length != utf16_length(text):
            return None, "badFrame: length %d announced, %d found" % (length, utf16_length(text)), raw
        try:
            message = json.loads(text)
        except ValueError as e:
            return None, "badJson: %s" % e, raw
        if not isinstance(message, dict):
            return None, "badJson: not an object", raw
        return message, None, raw


# --------------------------------------------------------------------------
# Certificate and Mono trust store

MONO_STORES = (
    os.path.join("certs", "Trust"),       # legacy store: DER files
    os.path.join("new-certs", "Trust"),   # BTLS store: PEM files
)


def mono_dir():
    return os.path.join(os.path.expanduser("~"), ".config", ".mono")


def pem_blocks_to_der(text):
    ders = []
    for block in re.findall(r"-----BEGIN CERTIFICATE-----(.*?)-----END CERTIFICATE-----", text, re.S):
        try:
            ders.append(base64.b64decode("".join(block.split())))
        except (binascii.Error, ValueError):
            pass
    return ders


def make_certificate(cert_dir, log):
    """Makes (or reuses, in a kept --cert-dir) key.pem and cert.pem for localhost."""
    key = os.path.join(cert_dir, "key.pem")
    cert = os.path.join(cert_dir, "cert.pem")
    if os.path.exists(key) and os.path.exists(cert):
        # Reuse it when it is still valid for at least a day.
        r = subprocess.run(["openssl", "x509", "-in", cert, "-noout", "-checkend", "86400"],
                           stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
        if r.returncode == 0:
            log("reusing certificate %s" % cert)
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


STANDIN_MARK = b"ELVALIX dock stand-in"     # the O= of every stand-in certificate


class MonoTrust:
    """Adds the certificate to Mono's user trust stores (cert-sync --user) while
    the stand-in runs. Each stand-in records the certificate it serves in
    ~/.config/.mono/elvalix-dock/{sha256}.pid; at start, stand-in certificates
    (O=ELVALIX dock stand-in) that no live stand-in serves (left by one that was
    killed) leave the stores. At exit a throwaway certificate leaves them too."""

    def __init__(self, cert_path, log):
        self.log = log
        with open(cert_path) as f:
            self.der = pem_blocks_to_der(f.read())[0]
        self.lock_path = os.path.join(mono_dir(), ".elvalix-dock.lock")
        self.registry = os.path.join(mono_dir(), "elvalix-dock")
        self.entry = os.path.join(self.registry, hashlib.sha256(self.der).hexdigest() + ".pid")

    def _served(self):
        """Fingerprints of the certificates a live stand-in serves."""
        live = set()
        if not os.path.isdir(self.registry):
            return live
        for name in os.listdir(self.registry):
            path = os.path.join(self.registry, name)
            try:
                with open(path) as f:
                    pid = int(f.read().strip())
                os.kill(pid, 0)
                live.add(name[:-4])
            except (OSError, ValueError):
                try:
                    os.unlink(path)
                except OSError:
                    pass
        return live

    def _prune(self):
        live = self._served()
        for path, ders in self._store_files():
            if any(STANDIN_MARK in d and d != self.der and hashlib.sha256(d).hexdigest() not in live
                   for d in ders):
                try:
                    os.unlink(path)
                    self.log("removed a stale stand-in certificate from %s" % path)
                except OSError:
                    pass

    def _lock(self):
        os.makedirs(mono_dir(), exist_ok=True)
        fd = os.open(self.lock_path, os.O_CREAT | os.O_RDWR, 0o600)
        fcntl.flock(fd, fcntl.LOCK_EX)
        return fd

    def _store_files(self):
        for store in MONO_STORES:
            d = os.path.join(mono_dir(), store)
            if not os.path.isdir(d):
                continue
            for name in os.listdir(d):
                path = os.path.join(d, name)
                if not os.path.isfile(path):
                    continue
                try:
                    with open(path, "rb") as f:
                        data = f.read()
                except OSError:
                    continue
                if b"-----BEGIN CERTIFICATE-----" in data:
                    ders = pem_blocks_to_der(data.decode("ascii", "replace"))
                else:
                    ders = [data]
                yield path, ders

    def _trusted_ders(self):
        seen = []
        for _, ders in self._store_files():
            for d in ders:
                if d not in seen:
                    seen.append(d)
        return seen

    def add(self):
        fd = self._lock()
        try:
            self._prune()
            os.makedirs(self.registry, exist_ok=True)
            with open(self.entry, "w") as f:
                f.write("%d\n" % os.getpid())
            # cert-sync makes the user store match the list it is given: give it
            # what the store already trusts plus ours, so nothing else is lost.
            ders = self._trusted_ders()
            if self.der not in ders:
                ders.append(self.der)
            with tempfile.NamedTemporaryFile("w", suffix=".pem", delete=False) as bundle:
                for d in ders:
                    bundle.write(ssl.DER_cert_to_PEM_cert(d))
                bundle_path = bundle.name
            try:
                r = subprocess.run(["cert-sync", "--quiet", "--user", bundle_path],
                                   stdout=subprocess.PIPE, stderr=subprocess.STDOUT, text=True)
            finally:
                os.unlink(bundle_path)
            if r.returncode != 0:
                raise SystemExit("cert-sync failed:\n" + r.stdout)
            missing = [store for store in MONO_STORES
                       if not any(self.der in ders and os.path.dirname(p).endswith(store)
                                  for p, ders in self._store_files())]
            if missing:
                raise SystemExit("cert-sync did not add the certificate to %s" % ", ".join(missing))
            self.log("certificate trusted by Mono (user stores under %s)" % mono_dir())
        finally:
            os.close(fd)

    def release(self):
        """At exit of a stand-in keeping its certificate: no longer served."""
        try:
            os.unlink(self.entry)
        except OSError:
            pass

    def remove(self):
        fd = self._lock()
        try:
            self.release()
            for path, ders in self._store_files():
                if self.der in ders:
                    try:
                        os.unlink(path)
                    except OSError:
                        pass
        finally:
            os.close(fd)


# --------------------------------------------------------------------------
# State

class State:
    """What the server knows. Associations persist in --state FILE."""

    def __init__(self, args):
        self.args = args
        self.lock = threading.RLock()
        self.clusters = {}
        for c in args.cluster or []:
            cid, sep, secret = c.rpartition(":")   # the client splits "id:secret" the same greedy way
            if not sep or not cid or not secret:
                raise SystemExit("--cluster must be id:secret, got %r" % c)
            self.clusters[cid] = secret
        now = self.now()
        self.associations = {}      # uuid -> {tokenId, tokenSecret, label, cluster, associatedAt}
        self.sessions = {}          # token -> uuid
        self.devices = []
        self.installations = []
        self.equipment_synced_at = None
        self.alarms = []
        self.last_alarm_at = parse_date(args.alarm_start) if args.alarm_start else now - dt.timedelta(days=7)
        self.alarm_received_max = None
        self.chunk_stamp = parse_date(args.chunk_stamp) if args.chunk_stamp else \
            floor_date(now - dt.timedelta(hours=3), 3600)
        self.full_history_stamp = parse_date(args.full_history_stamp) if args.full_history_stamp else \
            floor_date(now - dt.timedelta(days=3), 86400)
        self.last_intervals = json.loads(args.last_intervals)
        self.chunks = {}            # uuid -> list of chunks
        self.histories = {}         # uuid -> list of performances
        self.full_last = {"refAt": None, "installations": {}, "devices": {}}
        self.parameter_types = {}   # name -> type
        self.parameters = {}        # device uuid -> {name: value}
        self.counters = []
        self.backup = {"demands": 0, "ends": 0, "lastDemandAt": None, "lastEndAt": None}
        self.ssh_keys = []
        self.load()

    def now(self):
        return utcnow() + dt.timedelta(seconds=self.args.clock_offset)

    # -- persistence of the associations
    def load(self):
        path = self.args.state
        if not path or not os.path.exists(path):
            return
        with open(path) as f:
            data = json.load(f)
        self.associations = data.get("associations", {})

    def save(self):
        path = self.args.state
        if not path:
            return
        tmp = path + ".tmp"
        os.makedirs(os.path.dirname(os.path.abspath(path)), exist_ok=True)
        with open(tmp, "w") as f:
            json.dump({"associations": self.associations}, f, indent=1)
        os.replace(tmp, path)

    def snapshot(self):
        with self.lock:
            return {
                "clusters": sorted(self.clusters),
                "associations": self.associations,
                "devices": self.devices,
                "installations": self.installations,
                "equipmentSyncedAt": self.equipment_synced_at,
                "alarms": self.alarms,
                "lastAlarmAt": format_date(self.last_alarm_at),
                "chunkStamp": format_date(self.chunk_stamp),
                "fullHistoryStamp": format_date(self.full_history_stamp),
                "lastIntervals": self.last_intervals,
                "chunks": self.chunks,
                "histories": self.histories,
                "fullLast": self.full_last,
                "parameterTypes": self.parameter_types,
                "parameters": self.parameters,
                "counters": self.counters,
                "backup": self.backup,
                "sshKeys": self.ssh_keys,
            }


class Refusal(Exception):
    def __init__(self, reason, payload=None):
        Exception.__init__(self, reason)
        self.payload = dict(payload or {})
        self.payload.setdefault("reason", reason)


def need(payload, *keys):
    missing = [k for k in keys if k not in payload]
    if missing:
        raise Refusal("missingKey", {"keys": missing})


# --------------------------------------------------------------------------
# Query handlers: each returns the response payload, or raises Refusal

class Handlers:
    def __init__(self, server):
        self.server = server
        self.state = server.state
        self.args = server.args

    def association(self, conn, p):
        need(p, "uuid", "clusterTokenId", "clusterTokenSecret")
        st = self.state
        cid, secret = str(p["clusterTokenId"]), str(p["clusterTokenSecret"])
        if st.clusters.get(cid) is None or not secrets.compare_digest(st.clusters[cid], secret):
            raise Refusal("unknownCluster")
        uuid = str(p["uuid"]).strip()
        if not uuid:
            raise Refusal("invalidUuid")
        with st.lock:
            entry = {
                "tokenId": secrets.token_hex(16),
                "tokenSecret": secrets.token_hex(32),
                "label": p.get("label"),
                "cluster": cid,
                "associatedAt": format_date(st.now()),
            }
            st.associations[uuid] = entry
            st.save()
        return {"tokenId": entry["tokenId"], "tokenSecret": entry["tokenSecret"]}

    def authentication(self, conn, p):
        need(p, "uuid", "tokenId", "tokenSecret")
        st = self.state
        uuid = str(p["uuid"])
        with st.lock:
            entry = st.associations.get(uuid)
            if entry is None:
                raise Refusal("unknownClient")
            if entry["tokenId"] != str(p["tokenId"]) or \
                    not secrets.compare_digest(entry["tokenSecret"], str(p["tokenSecret"])):
                raise Refusal("invalidToken")
            token = secrets.token_hex(24)
            if conn.token:
                st.sessions.pop(conn.token, None)
            st.sessions[token] = uuid
            entry["osLabel"] = p.get("OS_label")
            entry["authenticatedAt"] = format_date(st.now())
        conn.token, conn.uuid = token, uuid
        return {"token": token}

    def ping(self, conn, p):
        return {}

    def client_stop(self, conn, p):
        conn.stopped = True
        return {}

    def equipment_sync(self, conn, p):
        need(p, "devices", "installations")
        if not isinstance(p["devices"], list) or not isinstance(p["installations"], list):
            raise Refusal("invalidPayload")
        with self.state.lock:
            self.state.devices = p["devices"]
            self.state.installations = p["installations"]
            self.state.equipment_synced_at = format_date(self.state.now())
        return {}

    def alarm_info(self, conn, p):
        with self.state.lock:
            return {"lastAlarmAt": format_date(self.state.last_alarm_at)}

    def alarm_collect(self, conn, p):
        need(p, "alarms", "deviceUuids")
        alarms, uuids = p["alarms"], p["deviceUuids"]
        if not isinstance(alarms, list) or not isinstance(uuids, list):
            raise Refusal("invalidPayload")
        stored = []
        for a in alarms:
            try:
                throw_at = parse_date(a["throwAt"])
                idx = int(a["deviceId"])
                device = uuids[idx]
            except (KeyError, ValueError, TypeError, IndexError):
                raise Refusal("invalidAlarm", {"alarm": a})
            stored.append({"code": a.get("code"), "level": a.get("level"),
                           "throwAt": format_date(throw_at), "datas": a.get("datas"),
                           "deviceUuid": device})
        with self.state.lock:
            self.state.alarms.extend(stored)
            for a in stored:
                t = parse_date(a["throwAt"])
                if self.state.alarm_received_max is None or t > self.state.alarm_received_max:
                    self.state.alarm_received_max = t
            if self.state.alarm_received_max is not None:
                self.state.last_alarm_at = self.state.alarm_received_max
        return {}

    def performance_info(self, conn, p):
        with self.state.lock:
            return {"chunkStamp": format_date(self.state.chunk_stamp),
                    "fullHistoryStamp": format_date(self.state.full_history_stamp),
                    "lastIntervals": self.state.last_intervals}

    def _store_bags(self, bags, key, target):
        if not isinstance(bags, list):
            raise Refusal("invalidPayload")
        for bag in bags:
            if not isinstance(bag, dict) or "id" not in bag:
                raise Refusal("invalidPayload")
            target.setdefault(str(bag["id"]), []).extend(bag.get(key) or [])

    def _performance_collect(self, p, chunk):
        need(p, "installations", "devices", "lastAt")
        try:
            last_at = parse_date(p["lastAt"])
        except (ValueError, TypeError):
            raise Refusal("invalidLastAt")
        st = self.state
        with st.lock:
            target = st.chunks if chunk else st.histories
            key = "chunks" if chunk else "performances"
            self._store_bags(p["installations"], key, target)
            self._store_bags(p["devices"], key, target)
            if chunk:
                st.chunk_stamp = max(st.chunk_stamp, last_at)
            else:
                st.full_history_stamp = max(st.full_history_stamp, last_at)
        return {}

    def chunk_collect(self, conn, p):
        return self._performance_collect(p, True)

    def history_collect(self, conn, p):
        return self._performance_collect(p, False)

    def full_last_sync(self, conn, p):
        need(p, "installations", "devices", "refAt")
        try:
            ref_at = parse_date(p["refAt"])
        except (ValueError, TypeError):
            raise Refusal("invalidRefAt")
        st = self.state
        with st.lock:
            fl = st.full_last
            if fl["refAt"] is None or parse_date(fl["refAt"]) != ref_at:
                fl["refAt"], fl["installations"], fl["devices"] = format_date(ref_at), {}, {}
            self._store_bags(p["installations"], "performances", fl["installations"])
            self._store_bags(p["devices"], "performances", fl["devices"])
        return {}

    def parameter_collect(self, conn, p):
        need(p, "devices", "values")
        devices, values = p["devices"], p["values"]
        if not isinstance(devices, list) or not isinstance(values, list):
            raise Refusal("invalidPayload")
        st = self.state
        with st.lock:
            for v in values:
                try:
                    name = v["name"]
                    st.parameter_types[name] = v.get("type")
                    for idx, value in (v.get("updated") or {}).items():
                        st.parameters.setdefault(devices[int(idx)], {})[name] = value
                    for idx in v.get("removed") or []:
                        st.parameters.get(devices[int(idx)], {}).pop(name, None)
                except (KeyError, ValueError, TypeError, IndexError, AttributeError):
                    raise Refusal("invalidValue", {"value": v})
        return {}

    def counter_sync(self, conn, p):
        need(p, "counters")
        if not isinstance(p["counters"], list):
            raise Refusal("invalidPayload")
        with self.state.lock:
            self.state.counters = p["counters"]
        return {}

    def backup_demand(self, conn, p):
        with self.state.lock:
            self.state.backup["demands"] += 1
            self.state.backup["lastDemandAt"] = format_date(self.state.now())
        return {"demandResult": self.args.backup_demand_result}

    def backup_end(self, conn, p):
        with self.state.lock:
            self.state.backup["ends"] += 1
            self.state.backup["lastEndAt"] = format_date(self.state.now())
        return {}

    def ssh_set_key(self, conn, p):
        need(p, "pubKey")
        key = str(p["pubKey"]).strip()
        fields = key.split()
        if "\n" in key or len(fields) < 2 or not re.match(r"^(ssh-|ecdsa-|sk-)", fields[0]):
            raise Refusal("invalidKey")
        try:
            base64.b64decode(fields[1], validate=True)
        except (binascii.Error, ValueError):
            raise Refusal("invalidKey")
        path = self.args.authorized_keys
        with self.state.lock:
            folder = os.path.dirname(os.path.abspath(path))
            os.makedirs(folder, mode=0o700, exist_ok=True)
            existing = []
            if os.path.exists(path):
                with open(path) as f:
                    existing = [l.split() for l in f.read().splitlines() if l.strip()]
            if not any(len(e) >= 2 and e[0] == fields[0] and e[1] == fields[1] for e in existing):
                with open(path, "a") as f:
                    if os.path.getsize(path) > 0:
                        with open(path, "rb") as r:
                            r.seek(-1, os.SEEK_END)
                            if r.read(1) != b"\n":
                                f.write("\n")
                    f.write(key + "\n")
            os.chmod(path, 0o600)
            try:
                pw = pwd.getpwnam(self.args.ssh_user)
                for target in (folder, path):
                    os.chown(target, pw.pw_uid, pw.pw_gid)
            except KeyError:
                pass
            if key not in self.state.ssh_keys:
                self.state.ssh_keys.append(key)
        return {}

    def table(self):
        return {
            "association": self.association,
            "authentication": self.authentication,
            "ping": self.ping,
            "client.stop": self.client_stop,
            "equipment.sync": self.equipment_sync,
            "statement.alarm.info": self.alarm_info,
            "statement.alarm.collect": self.alarm_collect,
            "statement.performance.info": self.performance_info,
            "statement.performance.chunk.collect": self.chunk_collect,
            "statement.performance.full-history.collect": self.history_collect,
            "statement.performance.full-last.sync": self.full_last_sync,
            "statement.parameter.collect": self.parameter_collect,
            "statement.counter.sync": self.counter_sync,
            "backup.demand": self.backup_demand,
            "backup.end": self.backup_end,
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
        self.uuid = None
        self.stopped = False
        self.closed = threading.Event()

    def send(self, message):
        data = encode_frame(message)
        with self.write_lock:
            self.sock.sendall(data)

    def close(self):
        self.closed.set()
        try:
            self.sock.close()
        except OSError:
            pass

    def serve(self):
        decoder = FrameDecoder()
        try:
            while not self.server.stopping.is_set():
                try:
                    data = self.sock.recv(65536)
                except socket.timeout:
                    continue
                if not data:
                    break
                for message, error, raw in decoder.feed(data):
                    if error:
                        self.server.err("%s from %s: %.300s" % (error, self.peer, raw))
                        continue
                    self.server.log_message(message)
                    self.server.on_message(self, message)
        except (OSError, ssl.SSLError) as e:
            self.server.err("connection %s: %s" % (self.peer, e))
        finally:
            self.close()
            self.server.on_close(self)


class DockServer:
    def __init__(self, args):
        self.args = args
        self.state = State(args)
        self.handlers = Handlers(self).table()
        self.stopping = threading.Event()
        self.log_lock = threading.Lock()
        self.conn_lock = threading.Lock()
        self.connections = []
        self.rid_lock = threading.Lock()
        self.next_rid = 0
        self.pending = {}          # rid -> [event, response]
        self.listeners = []
        self.log_file = open(args.log, "a", buffering=1, encoding="utf-8") if args.log and args.log != "-" else sys.stdout

    # -- logging
    def err(self, text):
        sys.stderr.write("dock: %s\n" % text)
        sys.stderr.flush()

    def log_message(self, message):
        line = json.dumps(message, ensure_ascii=True, separators=(",", ":"))
        with self.log_lock:
            self.log_file.write(line + "\n")
            self.log_file.flush()

    # -- messages
    def header(self, rid, success, action=None, payload=None):
        msg = {"rid": rid, "type": "response", "success": bool(success),
               "time": format_date(self.state.now()), "version": self.args.server_version,
               "payload": payload if payload is not None else {}}
        if action is not None:
            msg["action"] = action
        return msg

    def on_message(self, conn, message):
        mtype = message.get("type")
        rid = message.get("rid")
        if mtype == "response":
            with self.rid_lock:
                waiting = self.pending.get(rid)
            if waiting is not None:
                waiting[1] = message
                waiting[0].set()
            else:
                self.err("response to unknown server query rid=%r" % rid)
            return
        if mtype != "query":
            self.err("message without type query/response: %.200s" % json.dumps(message))
            return
        if not isinstance(rid, int) or isinstance(rid, bool):
            self.err("query without integer rid: %.200s" % json.dumps(message))
            return
        action = message.get("action")
        payload = message.get("payload")
        if payload is None:
            payload = {}
        try:
            if not isinstance(payload, dict):
                raise Refusal("invalidPayload")
            handler = self.handlers.get(action)
            if handler is None:
                raise Refusal("unknownAction")
            if action not in SERVER_ACTIONS_NEED_NO_TOKEN and self.args.token_check:
                if conn.token is None or message.get("token") != conn.token:
                    raise Refusal("authenticationRequired")
            response = self.header(rid, True, action, handler(conn, payload))
        except Refusal as r:
            response = self.header(rid, False, action, r.payload)
        except Exception as e:     # a bug of the stand-in: answer and say it
            self.err("handler %s failed: %r" % (action, e))
            response = self.header(rid, False, action, {"reason": "serverError", "error": str(e)})
        try:
            conn.send(response)
        except OSError as e:
            self.err("cannot answer %s: %s" % (action, e))

    def on_close(self, conn):
        with self.conn_lock:
            if conn in self.connections:
                self.connections.remove(conn)
        with self.state.lock:
            if conn.token:
                self.state.sessions.pop(conn.token, None)
        with self.rid_lock:
            for rid, waiting in list(self.pending.items()):
                if waiting[2] is conn:
                    waiting[0].set()

    def current_connection(self):
        with self.conn_lock:
            live = [c for c in self.connections if not c.closed.is_set()]
        authed = [c for c in live if c.token]
        if authed:
            return authed[-1]
        return live[-1] if live else None

    def server_query(self, action, payload, timeout):
        conn = self.current_connection()
        if conn is None:
            return {"error": "noClient", "action": action}
        with self.rid_lock:
            self.next_rid += 1
            rid = self.next_rid
            waiting = [threading.Event(), None, conn]
            self.pending[rid] = waiting
        query = {"rid": rid, "type": "query", "action": action,
                 "version": self.args.server_version,
                 "time": format_date(self.state.now()), "payload": payload}
        try:
            conn.send(query)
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

    def control_command(self, name):
        if name == "state":
            return self.state.snapshot()
        if name == "status":
            with self.conn_lock:
                live = [c for c in self.connections if not c.closed.is_set()]
            return {"connections": [{"peer": "%s:%s" % c.peer[:2], "authenticated": bool(c.token),
                                     "uuid": c.uuid} for c in live]}
        return {"error": "unknownControl", "control": name}

    # -- sockets
    def tls_context(self, key, cert):
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.load_cert_chain(cert, key)
        return ctx

    def listen(self, host, port):
        socks = []
        for family, addr in ((socket.AF_INET, "127.0.0.1"), (socket.AF_INET6, "::1")) \
                if host == "localhost" else ((socket.AF_INET6 if ":" in host else socket.AF_INET, host),):
            try:
                s = socket.socket(family, socket.SOCK_STREAM)
                s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
                if family == socket.AF_INET6:
                    s.setsockopt(socket.IPPROTO_IPV6, socket.IPV6_V6ONLY, 1)
                s.bind((addr, port))
                s.listen(16)
                socks.append(s)
            except OSError as e:
                if family == socket.AF_INET6 and host == "localhost":
                    continue        # no IPv6 loopback here: IPv4 is enough
                raise SystemExit("cannot listen on %s:%d: %s" % (addr, port, e))
        self.listeners.extend(socks)
        return socks

    def accept_tls(self, lsock, ctx):
        while not self.stopping.is_set():
            try:
                sock, peer = lsock.accept()
            except OSError:
                if self.stopping.is_set():
                    return
                continue
            threading.Thread(target=self.start_tls, args=(sock, peer, ctx), daemon=True).start()

    def start_tls(self, sock, peer, ctx):
        try:
            sock.settimeout(self.args.handshake_timeout)
            tls = ctx.wrap_socket(sock, server_side=True)
            tls.settimeout(None)
        except (OSError, ssl.SSLError) as e:
            # A bare connect-and-close (a port probe) is not worth a line.
            if not isinstance(e, (ssl.SSLEOFError, ConnectionResetError)):
                self.err("TLS handshake with %s:%s failed: %s" % (peer[0], peer[1], e))
            try:
                sock.close()
            except OSError:
                pass
            return
        conn = Connection(self, tls, peer)
        with self.conn_lock:
            self.connections.append(conn)
        self.err("client connected from %s:%s" % peer[:2])
        conn.serve()
        self.err("client %s:%s disconnected" % peer[:2])

    def accept_control(self, lsock):
        while not self.stopping.is_set():
            try:
                sock, peer = lsock.accept()
            except OSError:
                if self.stopping.is_set():
                    return
                continue
            threading.Thread(target=self.serve_control, args=(sock,), daemon=True).start()

    def serve_control(self, sock):
        try:
            f = sock.makefile("rwb")
            for raw in f:
                line = raw.decode("utf-8", "replace").strip()
                if not line:
                    continue
                try:
                    req = json.loads(line)
                    if not isinstance(req, dict):
                        raise ValueError("not an object")
                except ValueError as e:
                    out = {"error": "badJson", "detail": str(e)}
                else:
                    if "control" in req:
                        out = self.control_command(req["control"])
                    elif not isinstance(req.get("action"), str):
                        out = {"error": "missingAction"}
                    else:
                        payload = req.get("payload") or {}
                        timeout = float(req.get("timeout", self.args.control_timeout))
                        out = self.server_query(req["action"], payload, timeout)
                f.write((json.dumps(out, ensure_ascii=True, separators=(",", ":")) + "\n").encode("ascii"))
                f.flush()
        except OSError:
            pass
        finally:
            try:
                sock.close()
            except OSError:
                pass

    def stop(self):
        self.stopping.set()
        for s in self.listeners:
            try:
                s.close()
            except OSError:
                pass
        with self.conn_lock:
            conns = list(self.connections)
        for c in conns:
            c.close()


def main():
    ap = argparse.ArgumentParser(description="Stand-in for the ELVALIX server (dock): TLS, framed JSON.")
    ap.add_argument("--host", default="localhost",
                    help="address to listen on (default localhost = 127.0.0.1 and ::1)")
    ap.add_argument("--port", type=int, default=4443, help="TLS port (default 4443)")
    ap.add_argument("--control-port", type=int, default=4444,
                    help="control port on 127.0.0.1 (default 4444; 0 = none)")
    ap.add_argument("--control-timeout", type=float, default=30.0,
                    help="seconds to wait for the client's answer to a server query (default 30)")
    ap.add_argument("--cert-dir", help="keep key.pem/cert.pem here and reuse them (default: a throwaway "
                                       "folder, and the certificate leaves Mono's store at exit)")
    ap.add_argument("--no-cert-sync", action="store_true", help="do not touch Mono's trust store")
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
    ap.add_argument("--authorized-keys", default="/home/elvalix/.ssh/authorized_keys",
                    help="authorized keys file of the sshd stand-in (default /home/elvalix/.ssh/authorized_keys)")
    ap.add_argument("--ssh-user", default="elvalix", help="owner of the authorized keys file (default elvalix)")
    ap.add_argument("--backup-demand-result", default="accepted",
                    help="demandResult of backup.demand (default accepted; also retry-later, "
                         "already-in-progress)")
    ap.add_argument("--server-version", default="3.7.2", help="version header sent (default 3.7.2)")
    ap.add_argument("--no-token-check", dest="token_check", action="store_false",
                    help="accept queries without the session token")
    ap.add_argument("--handshake-timeout", type=float, default=30.0, help=argparse.SUPPRESS)
    args = ap.parse_args()

    try:
        intervals = json.loads(args.last_intervals)
        assert isinstance(intervals, list)
        for i in intervals:
            assert isinstance(i["name"], str) and isinstance(i["interval"], int)
    except (ValueError, AssertionError, KeyError, TypeError):
        raise SystemExit("--last-intervals must be a JSON list of {name, interval (int seconds), offset}")

    def info(text):
        sys.stderr.write("dock: %s\n" % text)
        sys.stderr.flush()

    server = DockServer(args)

    throwaway = None
    if args.cert_dir:
        cert_dir = args.cert_dir
        os.makedirs(cert_dir, exist_ok=True)
    else:
        throwaway = cert_dir = tempfile.mkdtemp(prefix="elvalix-dock-cert-")
    key, cert = make_certificate(cert_dir, info)
    trust = None
    if not args.no_cert_sync:
        trust = MonoTrust(cert, info)
        trust.add()

    ctx = server.tls_context(key, cert)
    tls_socks = server.listen(args.host, args.port)
    ctl_socks = server.listen("127.0.0.1", args.control_port) if args.control_port else []

    def on_signal(signum, frame):
        raise KeyboardInterrupt()
    signal.signal(signal.SIGTERM, on_signal)
    signal.signal(signal.SIGINT, on_signal)

    for s in tls_socks:
        threading.Thread(target=server.accept_tls, args=(s, ctx), daemon=True).start()
    for s in ctl_socks:
        threading.Thread(target=server.accept_control, args=(s,), daemon=True).start()
    info("listening: TLS localhost:%d, control 127.0.0.1:%s, clusters %s"
         % (args.port, args.control_port or "-", ", ".join(sorted(server.state.clusters)) or "none"))
    try:
        while True:
            signal.pause()
    except KeyboardInterrupt:
        pass
    finally:
        server.stop()
        if trust is not None:
            if throwaway:
                trust.remove()
            else:
                trust.release()
        if throwaway:
            shutil.rmtree(throwaway, ignore_errors=True)
        info("stopped")
    return 0


if __name__ == "__main__":
    sys.exit(main())
