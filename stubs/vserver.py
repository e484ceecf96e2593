#!/usr/bin/env python3
"""This is a stand-in for the video server that VidosLite's server mode (SystemDataServerClient,
through Britetec.RcpPlus) logs in to. It is not the real server: it keeps a system database XML
file in memory and serves it over the RcpPlus wire format.

Usage: python3 stubs/vserver.py PORT SYSTEMDB.xml USER:PASSWORD [USER:PASSWORD ...]
  Listens on 127.0.0.1:PORT (0: a free port) and prints "vserver listening on 127.0.0.1:PORT".
  The file has the format the file mode reads: <system><devices><device id='1'>...</device></devices></system>.
  Every user gets all rights (archive player and export tool).

Lines on standard input act as another client:
  set PATH VALUE     sets the inner XML of PATH (created if missing); VALUE "<delete>" removes it
  format STEP STATUS PROGRESS IP TARGET LUN ERROR
                     pushes a format-status message to every connected client

Wire format, network byte order: a 17-byte header (opcode u32, action u8: 0 request, 1 reply,
2 message; status i32; sequence u32; payload length u32), then the payload. Strings: u32 byte
count, then UTF-16BE (wide) or Latin-1 (8-bit).
"""
import re
import socket
import socketserver
import struct
import sys
import threading
import xml.etree.ElementTree as ET
from xml.sax.saxutils import escape

HEADER = struct.Struct('>IBiII')
LOGIN, HW_VERSION, SUBSCRIBE, UNSUBSCRIBE = 0xd0021431, 0x2e1030, 0xd0001431, 0x00011431
SET, PING, UPDATE, FORMAT_STATUS = 0xd0041431, 0xd0030030, 0xd0051430, 0x9f50c30
RIGHTS = (1 << 21) | (1 << 17) | (1 << 5)
STEP = re.compile(r"/([^/\[]+)(?:\[@id=['\"]([^'\"]*)['\"]\])?")

lock = threading.RLock()
clients = []
users = {}
root = None


def wstring(text):
    data = text.encode('utf-16-be')
    return struct.pack('>I', len(data)) + data


def string(text):
    data = text.encode('latin-1')
    return struct.pack('>I', len(data)) + data


def read_wstrings(payload, count):
    result, at = [], 0
    for _ in range(count):
        (length,) = struct.unpack_from('>I', payload, at)
        result.append(payload[at + 4:at + 4 + length].decode('utf-16-be'))
        at += 4 + length
    return result


def find(path, create=False):
    """Returns (node, parent) for an absolute path such as /system/devices/device[@id='1']/name."""
    steps = STEP.findall(path)
    if not steps or steps[0][0] != root.tag:
        return None, None
    node, parent = root, None
    for tag, ident in steps[1:]:
        match = [c for c in node if c.tag == tag and (not ident or c.get('id') == ident)]
        if match:
            parent, node = node, match[0]
        elif create:
            parent, node = node, ET.SubElement(node, tag, {'id': ident} if ident else {})
        else:
            return None, None
    return node, parent


def inner(node):
    return escape(node.text or '') + ''.join(ET.tostring(c, encoding='unicode') for c in node)


def related(a, b):
    """True when one path lies under the other (a step without id matches any id)."""
    sa, sb = STEP.findall(a), STEP.findall(b)
    return all(x[0] == y[0] and (x[1] == y[1] or not x[1] or not y[1]) for x, y in zip(sa, sb))


def set_element(path, value):
    with lock:
        if value == '<delete>':
            node, parent = find(path)
            if parent is None:
                return False
            parent.remove(node)
        else:
            node, _ = find(path, create=True)
            if node is None:
                return False
            fragment = ET.fromstring('<x>' + value + '</x>')
            node.text = fragment.text
            node[:] = list(fragment)
    return True


def notify(path):
    """Sends each subscribed path that the change at path touches, with its contents now."""
    with lock:
        for client in list(clients):
            for subscribed in list(client.subscriptions):
                if related(path, subscribed):
                    client.update(subscribed)


class Client(socketserver.BaseRequestHandler):
    def handle(self):
        self.subscriptions = []
        self.send_lock = threading.Lock()
        with lock:
            clients.append(self)
        try:
            while True:
                head = self.receive(HEADER.size)
                if head is None:
                    break
                opcode, _, _, seq, length = HEADER.unpack(head)
                payload = self.receive(length)
                if payload is None:
                    break
                self.serve(opcode, seq, payload)
        finally:
            with lock:
                clients.remove(self)

    def receive(self, count):
        data = b''
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, opcode, action, status, seq, payload=b''):
        try:
            with self.send_lock:
                self.request.sendall(HEADER.pack(opcode, action, status, seq, len(payload)) + payload)
        except OSError:
            pass

    def update(self, path):
        with lock:
            node, _ = find(path)
            value = '<delete>' if node is None else inner(node)
        self.send(UPDATE, 2, 0, 0, wstring(path) + wstring(value))

    def serve(self, opcode, seq, payload):
        if opcode == LOGIN:
            user, _, password = read_wstrings(payload, 1)[0].partition(':')
            if user in users and users[user] == password:
                self.send(opcode, 1, 0, seq, wstring('0') + wstring(str(RIGHTS)))
            else:
                self.send(opcode, 1, 32, seq)
        elif opcode == HW_VERSION:
            self.send(opcode, 1, 0, seq, string('0000fd00'))
        elif opcode == SUBSCRIBE:
            (path,) = read_wstrings(payload, 1)
            with lock:
                self.subscriptions.append(path)
            self.send(opcode, 1, 0, seq)
            self.update(path)
        elif opcode == UNSUBSCRIBE:
            (path,) = read_wstrings(payload, 1)
            with lock:
                if path in self.subscriptions:
                    self.subscriptions.remove(path)
            self.send(opcode, 1, 0, seq)
        elif opcode == SET:
            path, value = read_wstrings(payload, 2)
            try:
                ok = set_element(path, value)
            except ET.ParseError:
                ok = False
            self.send(opcode, 1, 0 if ok else 1, seq)
            if ok:
                notify(path)
        elif opcode == PING:
            self.send(opcode, 1, 0, seq, b'\x01')
        else:
            self.send(opcode, 1, 1, seq)


def command(line):
    words = line.rstrip('\n').split(' ', 2)
    try:
        if words[0] == 'set' and len(words) >= 2:
            ok = set_element(words[1], words[2] if len(words) > 2 else '')
            if ok:
                notify(words[1])
            print('ok' if ok else 'no such path', flush=True)
        elif words[0] == 'format':
            step, status, progress, ip, target, lun, error = line.split()[1:]
            (address,) = struct.unpack('>I', socket.inet_aton(ip))
            payload = struct.pack('>BBHIBBBB', int(step), int(status), int(progress), address,
                                  int(target), int(lun), int(error), 0)
            with lock:
                for client in list(clients):
                    client.send(FORMAT_STATUS, 2, 0, 0, payload)
            print('ok', flush=True)
        elif words[0]:
            print('commands: set PATH VALUE | format STEP STATUS PROGRESS IP TARGET LUN ERROR', flush=True)
    except (ValueError, OSError, struct.error, ET.ParseError) as e:
        print('error: %s' % e, flush=True)


def main():
    global root
    if len(sys.argv) < 4:
        sys.exit(__doc__)
    root = ET.parse(sys.argv[2]).getroot()
    users.update(u.split(':', 1) for u in sys.argv[3:])
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    server = socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[1])), Client)
    print('vserver listening on 127.0.0.1:%d' % server.server_address[1], flush=True)
    threading.Thread(target=lambda: [command(line) for line in sys.stdin], daemon=True).start()
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == '__main__':
    main()
