#!/usr/bin/env python3
"""Stand-in for the GameSpy (GSA) master and the game servers' GameSpy query ports, on 127.0.0.1.

Usage: gsa.py DATA [MASTER_PORT]
DATA is a JSON list of servers, each {"port": its query port, "status": {key: value, ...}}; it is
read again at every request, so a player can come or go between two passes (the ports are bound
at start). The master (TCP, port 28900 unless given) answers \\list\\ with \\ip\\127.0.0.1:PORT
for each server, then \\final\\. Each query port (UDP) answers \\status\\ with the server's pairs
in datagrams of at most 512 bytes, each with its \\queryid\\, the last one with \\final\\.
"""
import json, socket, socketserver, sys, threading

LIMIT = 512


def servers():
    with open(sys.argv[1], encoding="utf-8") as f:
        return json.load(f)


class Master(socketserver.StreamRequestHandler):
    def handle(self):
        request = b""
        while b"\\final\\" not in request:
            chunk = self.request.recv(1024)
            if not chunk:
                return
            request += chunk
        if b"\\list\\" in request:
            reply = "".join("\\ip\\127.0.0.1:%d" % server["port"] for server in servers())
            self.wfile.write((reply + "\\final\\").encode())


def answer(sock, port):
    queryid = 0
    while True:
        request, peer = sock.recvfrom(1024)
        status = next((s["status"] for s in servers() if s["port"] == port), None)
        if request != b"\\status\\" or status is None:
            continue
        queryid += 1
        packets = [""]
        for pair in ("\\%s\\%s" % item for item in status.items()):
            if packets[-1] and len((packets[-1] + pair).encode()) > LIMIT:
                packets.append("")
            packets[-1] += pair
        for number, packet in enumerate(packets, 1):
            packet += "\\queryid\\%d.%d" % (queryid, number)
            if number == len(packets):
                packet += "\\final\\"
            sock.sendto(packet.encode(), peer)


for server in servers():
    query = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    query.bind(("127.0.0.1", server["port"]))
    threading.Thread(target=answer, args=(query, server["port"]), daemon=True).start()
socketserver.ThreadingTCPServer.allow_reuse_address = True
port = int(sys.argv[2]) if len(sys.argv) > 2 else 28900
socketserver.ThreadingTCPServer(("127.0.0.1", port), Master).serve_forever()
