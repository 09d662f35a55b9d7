#!/usr/bin/env python3
"""Stand-in for a milking robot's VNC server (what the client's VNC tunnels
reach: ssh -R {remotePort}:{robot ip}:5900).

Listens on 127.0.0.1:5900 by default and answers each connection with the RFB
protocol banner "RFB 003.008\\n", as a VNC server does first. It then reads
what the viewer sends back (its own version line, …) until the viewer closes
or stays silent for 60 seconds, and logs one line per connection on
stdout. Python 3 standard library only.

Option: --port (default 5900).
Stop it with SIGTERM or SIGINT.
"""

import argparse
import signal
import socket
import sys
import threading

BANNER = b"RFB 003.008\n"
IDLE = 60.0   # seconds a silent connection is kept open


def serve(conn, peer):
    received = b""
    try:
        conn.sendall(BANNER)
        conn.settimeout(IDLE)
        while True:
            try:
                data = conn.recv(4096)
            except socket.timeout:
                break
            if not data:
                break
            received += data[:64 - len(received)] if len(received) < 64 else b""
    except OSError:
        pass
    finally:
        conn.close()
    print("vnc: connection from %s:%s, banner sent, viewer said %r" % (peer[0], peer[1], received[:12]),
          flush=True)


def main():
    ap = argparse.ArgumentParser(description="Stand-in for a milking robot's VNC server (RFB banner).")
    ap.add_argument("--port", type=int, default=5900, help="port (default 5900)")
    args = ap.parse_args()

    lsock = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    lsock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    lsock.bind(("127.0.0.1", args.port))
    lsock.listen(16)

    def on_signal(signum, frame):
        raise KeyboardInterrupt()
    signal.signal(signal.SIGTERM, on_signal)
    signal.signal(signal.SIGINT, on_signal)
    print("vnc: listening on 127.0.0.1:%d" % args.port, flush=True)
    try:
        while True:
            conn, peer = lsock.accept()
            threading.Thread(target=serve, args=(conn, peer), daemon=True).start()
    except KeyboardInterrupt:
        pass
    finally:
        lsock.close()
    return 0


if __name__ == "__main__":
    sys.exit(main())
