#!/usr/bin/env python3
"""Stand-in for the Discord desktop client's IPC socket.

Listens on $XDG_RUNTIME_DIR/discord-ipc-0 (frames: opcode and length as little-endian 32-bit
numbers, then JSON), answers the handshake with READY, each SET_ACTIVITY with that activity and
each ping with a pong, and prints every activity it receives as one JSON line (null: cleared). As
the client does, it drops a connection's activity when that connection closes, and prints null.
"""
import json, os, socket, struct, threading

path = os.path.join(os.environ.get("XDG_RUNTIME_DIR") or "/tmp", "discord-ipc-0")


def receive(conn, size):
    data = b""
    while len(data) < size:
        chunk = conn.recv(size - len(data))
        if not chunk:
            raise EOFError
        data += chunk
    return data


def send(conn, opcode, body):
    data = json.dumps(body).encode()
    conn.sendall(struct.pack("<II", opcode, len(data)) + data)


def serve(conn):
    activity = None
    try:
        while True:
            opcode, size = struct.unpack("<II", receive(conn, 8))
            body = json.loads(receive(conn, size))
            if opcode == 0:
                send(conn, 1, {"cmd": "DISPATCH", "evt": "READY", "data": {
                    "v": 1, "config": {}, "user": {"id": "1", "username": "player"}}})
            elif opcode == 1:
                if body.get("cmd") == "SET_ACTIVITY":
                    activity = body["args"].get("activity")
                    print(json.dumps(activity), flush=True)
                send(conn, 1, {"cmd": body.get("cmd"), "data": activity, "evt": None, "nonce": body.get("nonce")})
            elif opcode == 3:
                send(conn, 4, body)
            else:
                break
    except (EOFError, OSError):
        pass
    conn.close()
    if activity is not None:
        print("null", flush=True)


if os.path.exists(path):
    os.unlink(path)
server = socket.socket(socket.AF_UNIX)
server.bind(path)
server.listen()
while True:
    threading.Thread(target=serve, args=(server.accept()[0],), daemon=True).start()
