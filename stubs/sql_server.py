#!/usr/bin/env python3
"""Stand-in for the CRM's SQL Server, for running and testing the program on this machine.
Speaks the part of TDS that Mono's SqlClient uses to call a stored procedure: accepts any
login, decodes each RPC into the procedure's name and its nvarchar and float parameters,
appends one JSON line per call to RESULT (the stored result) and ends the call.
Usage: sql_server.py PORT RESULT.jsonl"""
import json, socketserver, struct, sys, threading

COLLATION = b"\x09\x04\xd0\x00\x34"
lock = threading.Lock()


def utf16(text):
    return text.encode("utf-16-le")


def done(token, command=0):
    return struct.pack("<BHHQ", token, 0, command, 0)


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


LOGIN_REPLY = (token(0xE3, b"\x07\x05" + COLLATION + b"\x00")
               + token(0xAD, b"\x01\x74\x00\x00\x04" + bytes([8]) + utf16("stand-in") + b"\x01\x00\x00\x00")
               + done(0xFD))
CALL_REPLY = b"\x79" + struct.pack("<i", 0) + done(0xFE, 0xE0)


def read(sock, size):
    data = b""
    while len(data) < size:
        chunk = sock.recv(size - len(data))
        if not chunk:
            raise EOFError
        data += chunk
    return data


def read_message(sock):
    """Joins a message's packets; returns its type and payload."""
    payload = b""
    while True:
        kind, status, length = struct.unpack(">BBH", read(sock, 8)[:4])
        payload += read(sock, length - 8)
        if status & 1:
            return kind, payload


def parse_rpc(data):
    pos = struct.unpack_from("<I", data)[0]  # past ALL_HEADERS
    count = struct.unpack_from("<H", data, pos)[0]
    name = data[pos + 2:pos + 2 + 2 * count].decode("utf-16-le")
    pos += 2 + 2 * count + 2  # option flags
    params = {}
    while pos < len(data):
        count = data[pos]
        param = data[pos + 1:pos + 1 + 2 * count].decode("utf-16-le")
        pos += 1 + 2 * count + 1  # status byte
        kind = data[pos]
        if kind == 0xE7:  # nvarchar: max length, collation, byte length (0xFFFF: null), text
            size = struct.unpack_from("<H", data, pos + 8)[0]
            pos += 10
            value = None if size == 0xFFFF else data[pos:pos + size].decode("utf-16-le")
            pos += 0 if size == 0xFFFF else size
        elif kind == 0x6D:  # float: max length, length (0: null), little-endian double
            size = data[pos + 2]
            pos += 3
            value = struct.unpack_from("<d", data, pos)[0] if size else None
            pos += size
        else:
            raise ValueError("parameter %s has type 0x%02X" % (param, kind))
        params[param] = value
    return name, params


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        try:
            while True:
                kind, data = read_message(self.request)
                if kind == 0x12:  # PRELOGIN: no option set, so no encryption
                    reply = b"\xff"
                elif kind == 0x10:  # LOGIN7
                    reply = LOGIN_REPLY
                elif kind == 0x03:  # RPC
                    name, params = parse_rpc(data)
                    with lock, open(sys.argv[2], "a", encoding="utf-8") as result:
                        result.write(json.dumps({"procedure": name, "parameters": params}, ensure_ascii=False) + "\n")
                    reply = CALL_REPLY
                else:
                    reply = done(0xFD)
                self.request.sendall(struct.pack(">BBHHBB", 4, 1, len(reply) + 8, 0, 1, 0) + reply)
        except EOFError:
            pass


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer.daemon_threads = True
server = socketserver.ThreadingTCPServer(("127.0.0.1", int(sys.argv[1])), Handler)
print("listening", flush=True)
server.serve_forever()
