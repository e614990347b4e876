#!/usr/bin/env python3
# Stand-in for the FRT network incubator IC1020FR (the device that IncubadoraFRT and BootpCSharp
# drive); replaces the real incubator on the LAN. On one loopback address it serves:
#   TCP 23  the incubator's text terminal (lines ending in "\r", prompt "IC1020FRT >"),
#   TCP 26  the display's file command set over an in-memory SD card,
#   UDP 9   the magic packet that, with this MAC, starts the boot loader (as FIRMWARE DOWNLOAD does),
#   UDP 68  the boot loader's BOOTP client; the firmware is then fetched by TFTP (RFC 951/1350).
# Ports below 1024: run as root, inside the run's network namespace (unshare -n, lo up).
# python3 standard library only.
"""
usage: frt.py [--ip 127.0.0.2] [--mac 001A2B3C4D5E] [--fw 2.50] [--screen 05]
              [--server 127.0.0.1] [--udp-bind 0.0.0.0] [--card-dir DIR] [--card-size BYTES]
              [--fw-out FILE] [--temp-offset 0.2] [--split-next N] [--max-handles N]
"""
import argparse
import fnmatch
import ipaddress
import os
import random
import socket
import struct
import sys
import threading
import time
import zlib
from datetime import datetime, timedelta

PROMPT = "\r\nIC1020FRT >"
BOOT_WINDOW = 60.0      # seconds the boot loader keeps asking for BOOTP before it gives up
REPLY_PAUSE = 0.1       # the answer goes 100 ms after the echo, as a separate packet


def log(msg):
    print(time.strftime("%H:%M:%S"), msg, file=sys.stderr, flush=True)


def loopback(addr):
    return ipaddress.ip_address(addr).is_loopback


def parse_mac(text):
    h = text.replace(":", "").replace("-", "").strip()
    if len(h) != 12:
        raise ValueError(text)
    return bytes.fromhex(h)


class Card:
    """The display's SD card: FAT-like names (case-insensitive), open handles with positions."""

    def __init__(self, screen, folder, size, split_next=0, max_handles=0):
        self.files = {}          # NAME upper -> [shown name, bytearray]
        self.handles = {}        # handle -> [key, position, mode]
        self.next_handle = 1
        self.mounted = False
        self.size = size
        self.split_next = split_next   # a find-next reply sends the name after N characters apart
        self.max_handles = max_handles # open handles the driver has room for (0: no limit)
        self.folder = folder
        self.found = []
        self.lock = threading.Lock()
        self.screen = []         # text shown on the display
        if folder:
            os.makedirs(folder, exist_ok=True)
            for n in sorted(os.listdir(folder)):
                p = os.path.join(folder, n)
                if os.path.isfile(p):
                    with open(p, "rb") as f:
                        self.files[n.upper()] = [n, bytearray(f.read())]
        if not any(k.endswith(".AF") for k in self.files):
            name = "FRTSC%s.AF" % screen
            self.files[name] = [name, bytearray(("IC1020FRT screen project v%s\r\n" % screen).encode() * 8)]
            self.mirror(name)

    def mirror(self, key):
        if not self.folder:
            return
        entry = self.files.get(key)
        for n in os.listdir(self.folder):
            if n.upper() == key and (entry is None or n != entry[0]):
                os.remove(os.path.join(self.folder, n))
        if entry:
            with open(os.path.join(self.folder, entry[0]), "wb") as f:
                f.write(entry[1])

    def used(self):
        return sum(len(e[1]) for e in self.files.values())

    def match(self, pattern):
        return [e[0] for k, e in self.files.items() if fnmatch.fnmatchcase(k, pattern.upper())]

    @staticmethod
    def cstring(buf, start):
        end = buf.find(b"\0", start)
        return (None, start) if end < 0 else (buf[start:end].decode("latin-1"), end + 1)

    def parse(self, buf):
        """One whole command from the start of buf: (reply bytes, bytes used), or (None, 0)."""
        if len(buf) < 2:
            return None, 0
        op = (buf[0], buf[1])
        fixed = {(0xfe, 0x3b): 0, (0xfe, 0x3c): 0, (0xff, 0x82): 0, (0xff, 0x42): 2, (0xff, 0xf0): 4,
                 (0x00, 0x25): 0, (0x00, 0x0c): 4, (0x00, 0x0e): 2, (0xfe, 0x41): 2, (0xfe, 0x4f): 6,
                 (0xfe, 0x51): 2}
        if op in fixed:
            n = 2 + fixed[op]
            return (self.run(op, bytes(buf[2:n]), None), n) if len(buf) >= n else (None, 0)
        if op in ((0x00, 0x01), (0x00, 0x03), (0x00, 0x05), (0x00, 0x18), (0x00, 0x24), (0x00, 0x0a)):
            text, n = self.cstring(buf, 2)
            if text is None:
                return None, 0
            if op == (0x00, 0x0a):
                if len(buf) < n + 1:
                    return None, 0
                return self.run(op, bytes(buf[n:n + 1]), text), n + 1
            return self.run(op, b"", text), n
        if op == (0x00, 0x10):
            if len(buf) < 4:
                return None, 0
            count = buf[2] << 8 | buf[3]
            n = 4 + count + 2
            return (self.run(op, bytes(buf[4:n]), None), n) if len(buf) >= n else (None, 0)
        log("port 26: unknown command %02x %02x, %d bytes dropped" % (op[0], op[1], len(buf)))
        return b"\x15", len(buf)

    def run(self, op, par, text):
        with self.lock:
            return self.run_locked(op, par, text)

    def run_locked(self, op, par, text):
        ok = lambda v: bytes([6, v >> 8 & 0xff, v & 0xff])
        if op == (0xfe, 0x3b):                     # unmount
            self.mounted = False
            self.handles.clear()
            return bytes([6])
        if op == (0xfe, 0x3c):                     # mount
            self.mounted = True
            return ok(1)
        if op == (0xff, 0x82):                     # clear the display
            self.screen = []
            return bytes([6])
        if op in ((0xff, 0x42), (0xff, 0xf0)):     # text attribute, cursor: nothing to keep
            return ok(0)
        if op == (0x00, 0x18):                     # text output
            self.screen.append(text)
            log("display: " + text.strip())
            return ok(len(text))
        if not self.mounted:
            return ok(0)
        if op == (0x00, 0x01):                     # count by pattern
            return ok(len(self.match(text)))
        if op == (0x00, 0x25) and self.split_next and self.found:   # find next, in two packets
            name = self.found.pop(0).encode("latin-1")
            return [ok(len(name)) + name[:self.split_next], name[self.split_next:]]
        if op == (0x00, 0x24):                     # find first by pattern
            self.found = self.match(text)
            op = (0x00, 0x25)
        if op == (0x00, 0x25):                     # find next
            if not self.found:
                return ok(0)
            name = self.found.pop(0)
            return ok(len(name)) + name.encode("latin-1")
        if op == (0x00, 0x05):                     # exists
            return ok(1 if text.upper() in self.files else 0)
        if op == (0x00, 0x03):                     # erase
            key = text.upper()
            if key not in self.files:
                return ok(0)
            del self.files[key]
            for h in [h for h, v in self.handles.items() if v[0] == key]:
                del self.handles[h]
            self.mirror(key)
            log("card: erased " + text)
            return ok(1)
        if op == (0x00, 0x0a):                     # open for r, w or a
            key, mode = text.upper(), chr(par[0])
            if mode == "r" and key not in self.files or mode not in "rwa":
                return ok(0)
            if self.max_handles and len(self.handles) >= self.max_handles:
                return ok(0)                       # no room for another handle
            if mode == "w" or key not in self.files:
                self.files[key] = [text, bytearray()]
                self.mirror(key)
            h = self.next_handle
            self.next_handle = self.next_handle % 0xffff + 1
            self.handles[h] = [key, len(self.files[key][1]) if mode == "a" else 0, mode]
            return ok(h)
        # the handle ends a read or a write, and starts the others
        h = par[-2] << 8 | par[-1] if op in ((0x00, 0x0c), (0x00, 0x10)) else par[0] << 8 | par[1]
        f = self.handles.get(h)
        if f is None:
            return ok(0)
        data = self.files[f[0]][1]
        if op == (0x00, 0x0c):                     # read
            if f[2] != "r":
                return ok(0)
            chunk = bytes(data[f[1]:f[1] + (par[0] << 8 | par[1])])
            f[1] += len(chunk)
            return ok(len(chunk)) + chunk
        if op == (0x00, 0x10):                     # write at the position, within the card's size
            if f[2] == "r":
                return ok(0)
            n = max(0, min(len(par) - 2, len(data) + self.size - self.used() - f[1]))
            if n:
                data.extend(bytes(max(0, f[1] - len(data))))
                data[f[1]:f[1] + n] = par[:n]
                f[1] += n
                self.mirror(f[0])
            return ok(n)
        if op == (0x00, 0x0e):                     # size
            return ok(1) + struct.pack(">I", len(data))
        if op == (0xfe, 0x41):                     # rewind
            f[1] = 0
            return ok(1)
        if op == (0xfe, 0x4f):                     # seek, also past the end
            f[1] = struct.unpack(">I", par[2:6])[0]
            return ok(1)
        if op == (0xfe, 0x51):                     # close
            del self.handles[h]
            return ok(1)
        return ok(0)


class Incubator:
    def __init__(self, a):
        self.a = a
        self.ip = a.ip
        self.mac = parse_mac(a.mac)
        self.mac_set = False
        self.mac_pending = None
        self.serial = ""
        self.lot = ""
        self.firmware = None
        self.version = a.fw
        self.tz = 0
        self.clock = timedelta(0)
        self.pwm = None
        self.booting = False
        self.lock = threading.Lock()
        self.card = Card(a.screen, a.card_dir, a.card_size, a.split_next, a.max_handles)

    # ---- port 23 -------------------------------------------------------------------------------
    def command(self, line, session):
        """(answer, seconds the device takes, action afterwards) for one terminal line."""
        word, _, arg = line.partition(":")
        word = word.strip().upper()
        arg = arg.strip()
        if line == "":
            return "", REPLY_PAUSE, None
        if word == "PASS":
            session["pass"] = arg == "development"
            return ("PASS OK" if session["pass"] else "PASS ERROR"), REPLY_PAUSE, None
        if word in ("SERIAL", "LOT", "MAC", "VERIF") and not session["pass"]:
            return "ACCESS DENIED", REPLY_PAUSE, None
        if word == "SERIAL":
            self.serial = arg
            return "Serial Number: " + arg, REPLY_PAUSE, None
        if word == "LOT":
            self.lot = arg
            return "Lot Number: " + arg, REPLY_PAUSE, None
        if word == "MAC":
            try:
                mac = parse_mac(arg)
            except ValueError:
                return "Invalid MAC Address: " + arg, REPLY_PAUSE, None
            if self.mac_set:
                return "MAC Address already configured: " + self.mac.hex().upper(), REPLY_PAUSE, None
            if self.mac_pending != mac:
                self.mac_pending = mac
                return "Please Confirm the MAC Address: " + mac.hex().upper(), REPLY_PAUSE, None
            self.mac, self.mac_set = mac, True
            return "New MAC Address: " + mac.hex().upper(), REPLY_PAUSE, None
        if word == "TIMEZONE":
            try:
                n = int(arg)
            except ValueError:
                return "Time zone error", REPLY_PAUSE, None
            self.tz = n
            h, m = int(n / 60), abs(n) % 60
            return "Time zone: %s%d:%d" % ("0" if 0 <= h < 10 else "", h, m), REPLY_PAUSE, None
        if word == "TIME":
            try:
                hh, mi, dd, mo, yy = (int(x) for x in arg.split("."))
                t = datetime(2000 + yy, mo, dd, hh, mi)
            except ValueError:
                return "Clock setting error", REPLY_PAUSE, None
            self.clock = t - datetime.utcnow()
            return "Clock setting: %02d/%02d/20%02d - %02d:%02d" % (dd, mo, yy, hh, mi), REPLY_PAUSE, None
        if word == "VERIF":
            try:
                t = float(arg)
            except ValueError:
                return "Invalid temperature: " + arg, REPLY_PAUSE, None
            off = self.a.temp_offset
            return ("Verification at %.1f C\r\nBlock: %.2f C\r\nError: %+.2f C\r\n%s"
                    % (t, t + off, off, "PASS" if abs(off) <= 0.5 else "FAIL")), 1.5, None
        if line.upper() == "LED CALIB":
            # four LEDs, each read at PWM 128; the PWM that brings it to 900 counts is kept
            raws = [600 + 4 * b for b in self.mac[2:6]]
            self.pwm = [min(255, round(128 * 900 / r)) for r in raws]
            lines = ["LED%d: %d counts at PWM 128 -> PWM %d" % (i + 1, r, p)
                     for i, (r, p) in enumerate(zip(raws, self.pwm))]
            return "\r\n".join(lines + ["LED CALIBRATION OK"]), 3.0, None
        if line.upper() == "STATUS":
            now = datetime.utcnow() + self.clock
            return ("IC1020FRT\r\nSerial: %s\r\nLot: %s\r\nMAC: %s\r\nFW:%s\r\nScreen: %s\r\nClock: %s TZ %d"
                    % (self.serial or "-", self.lot or "-", self.mac.hex().upper(), self.version,
                       ",".join(k for k in self.card.files if k.endswith(".AF")) or "-",
                       now.strftime("%d/%m/%Y %H:%M"), self.tz)), REPLY_PAUSE, None
        if line.upper() == "LCD DOWNLOAD":
            return "LCD DOWNLOAD STARTED", REPLY_PAUSE, None
        if line.upper() == "FIRMWARE DOWNLOAD":
            return "FIRMWARE UPDATE STARTED", REPLY_PAUSE, self.start_bootloader
        return "Unknown command: " + line, REPLY_PAUSE, None

    def terminal(self, conn):
        session = {"pass": False}
        buf = b""
        try:
            while True:
                data = conn.recv(1024)
                if not data:
                    break
                buf += data
                while b"\r" in buf:
                    raw, buf = buf.split(b"\r", 1)
                    line = raw.decode("latin-1").strip()
                    log("port 23: " + repr(line))
                    conn.sendall((line + "\r\n").encode("latin-1"))          # echo
                    answer, pause, then = self.command(line, session)
                    time.sleep(pause)
                    conn.sendall((answer + PROMPT).encode("latin-1"))
                    if then:
                        then()
        except OSError as e:
            log("port 23: " + str(e))
        finally:
            conn.close()

    def display(self, conn):
        buf = bytearray()
        try:
            while True:
                data = conn.recv(4096)
                if not data:
                    break
                buf += data
                while buf:
                    reply, used = self.card.parse(buf)
                    if reply is None:
                        break
                    del buf[:used]
                    if isinstance(reply, list):    # the rest of a split reply follows later
                        conn.sendall(reply[0])
                        time.sleep(0.5)
                        reply = reply[1]
                    conn.sendall(reply)
        except OSError as e:
            log("port 26: " + str(e))
        finally:
            conn.close()

    # ---- boot loader: magic packet, BOOTP, TFTP -------------------------------------------------
    def magic(self, sock):
        while True:
            data, src = sock.recvfrom(1500)
            if data[:6] == b"\xaa" * 6 and data[6:30] == self.mac * 4:
                log("magic packet for this MAC from %s" % (src,))
                self.start_bootloader()

    def start_bootloader(self):
        with self.lock:
            if self.booting:
                return
            self.booting = True
        threading.Thread(target=self.bootloader, daemon=True).start()

    def bootloader(self):
        s = self.bootp_sock
        try:
            s.setblocking(False)
            try:
                while True:
                    s.recvfrom(1500)                    # drop old replies
            except OSError:
                pass
            s.settimeout(1.0)
            xid = random.getrandbits(32)
            start = time.time()
            while time.time() - start < BOOT_WINDOW:
                req = struct.pack("!BBBBIHH", 1, 1, 6, 0, xid, int(time.time() - start), 0)
                req += b"\0" * 16 + self.mac + b"\0" * 10 + b"\0" * 192 + bytes([99, 130, 83, 99, 255]) + b"\0" * 59
                try:
                    s.sendto(req, (self.a.server, 67))
                except OSError as e:
                    log("bootp: " + str(e))
                end = time.time() + 1.0
                while time.time() < end:
                    try:
                        rep, src = s.recvfrom(1500)
                    except OSError:
                        break
                    if len(rep) < 236 or rep[0] != 2 or rep[4:8] != req[4:8] or rep[28:34] != self.mac:
                        continue
                    yiaddr = socket.inet_ntoa(rep[16:20])
                    siaddr = socket.inet_ntoa(rep[20:24])
                    name = rep[108:236].split(b"\0")[0].decode("latin-1")
                    log("bootp reply: address %s, server %s, file %s" % (yiaddr, siaddr, name))
                    if not (loopback(yiaddr) and loopback(siaddr)):
                        log("bootp: not a loopback address, ignored")
                        continue
                    image = self.tftp(yiaddr, siaddr, name)
                    if image is not None:
                        self.firmware = image
                        self.version = "CRC %08X %d bytes" % (zlib.crc32(image), len(image))
                        if self.a.fw_out:
                            with open(self.a.fw_out, "wb") as f:
                                f.write(image)
                        log("firmware received: " + self.version)
                        return
                    break
            log("boot loader: no firmware, back to the application")
        finally:
            self.booting = False

    def tftp(self, local, server, name):
        t = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        try:
            t.bind((local, 0))
            t.settimeout(1.0)
            dest, tid, block, image, tries = (server, 69), None, 1, bytearray(), 0
            last = struct.pack("!H", 1) + name.encode("latin-1") + b"\0octet\0"
            t.sendto(last, dest)
            while True:
                try:
                    pkt, src = t.recvfrom(1500)
                except socket.timeout:
                    tries += 1
                    if tries > 5:
                        log("tftp: server silent")
                        return None
                    t.sendto(last, tid or dest)
                    continue
                if tid is None and src[0] == server:
                    tid = src
                if src != tid:
                    t.sendto(struct.pack("!HH", 5, 5) + b"Unknown transfer ID\0", src)
                    continue
                op = struct.unpack("!H", pkt[:2])[0]
                if op == 5:
                    log("tftp: error " + pkt[4:].split(b"\0")[0].decode("latin-1"))
                    return None
                if op != 3 or len(pkt) < 4:
                    continue
                n = struct.unpack("!H", pkt[2:4])[0]
                if n == block:
                    image += pkt[4:]
                    block = (block + 1) & 0xffff
                    tries = 0
                last = struct.pack("!HH", 4, n)
                t.sendto(last, tid)
                if n == (block - 1) & 0xffff and len(pkt) - 4 < 512:
                    return bytes(image)
        finally:
            t.close()


def serve_tcp(addr, port, handler):
    srv = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind((addr, port))
    srv.listen(5)

    def loop():
        while True:
            conn, _ = srv.accept()
            threading.Thread(target=handler, args=(conn,), daemon=True).start()
    threading.Thread(target=loop, daemon=True).start()


def udp(addr, port):
    s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    s.bind((addr, port))
    return s


def main():
    p = argparse.ArgumentParser(description="IC1020FR (FRT) incubator stand-in")
    p.add_argument("--ip", default="127.0.0.2", help="its address (TCP 23 and 26)")
    p.add_argument("--mac", default="001A2B3C4D5E")
    p.add_argument("--fw", default="2.50", help="firmware version that status reports")
    p.add_argument("--screen", default="05", help="screen version of the .af file on the card")
    p.add_argument("--server", default="127.0.0.1", help="where the boot loader sends BOOTP requests")
    p.add_argument("--udp-bind", default="0.0.0.0", help="address of UDP 9 and 68 (0.0.0.0: any)")
    p.add_argument("--card-dir", help="folder the card is loaded from and mirrored to")
    p.add_argument("--card-size", type=int, default=64 * 1024 * 1024, help="card capacity in bytes")
    p.add_argument("--fw-out", help="file the received firmware is written to")
    p.add_argument("--temp-offset", type=float, default=0.2, help="block error that verif reports")
    p.add_argument("--split-next", type=int, default=0, help="find-next replies split after N name characters")
    p.add_argument("--max-handles", type=int, default=0, help="open file handles the card allows (0: any)")
    a = p.parse_args()
    for addr in (a.ip, a.server):
        if not loopback(addr):
            sys.exit("only loopback addresses: " + addr)
    dev = Incubator(a)
    dev.bootp_sock = udp(a.udp_bind, 68)
    threading.Thread(target=dev.magic, args=(udp(a.udp_bind, 9),), daemon=True).start()
    serve_tcp(a.ip, 23, dev.terminal)
    serve_tcp(a.ip, 26, dev.display)
    log("IC1020FRT on %s, MAC %s, FW %s, screen %s; UDP 9/68 on %s"
        % (a.ip, a.mac, a.fw, a.screen, a.udp_bind))
    while True:
        time.sleep(3600)


if __name__ == "__main__":
    main()
