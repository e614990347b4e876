#!/usr/bin/env python3
"""Texas incubator stand-in: a MiniBio, MiniPro, lC1020FR, NanoBio, NanoPro, Photon, Hyper or
CaviTest on its USB serial port, as IncubadoraTexas drives it. It replaces the incubator (and its
wireless board): it opens a pseudo-terminal, links COMn to it in --dir (the folder BioUpdate runs
from) and answers the text protocol and the MODBUS key exchange from its own state. After
FIRMWARE DOWNLOAD it is in its boot loader (COMn gone, <state>/COMn.dfu present) for
libterradfu.so (terradfu.c) until a DFU close with reset; wupdater.exe flashes its wireless board
(<state>/COMn.wifi). <state> is $TEXAS_STATE, else /tmp/texas-state.
    python3 stubs/texas/incubator.py MiniBio --port COM7 --dir <folder BioUpdate runs from>
"""
import argparse
import base64
import datetime
import hashlib
import hmac
import os
import pty
import select
import signal
import struct
import sys
import time
import tty

# model: prompt, USB VID and PID of its boot loader (TryOpenLMDFU's ids), wireless board
MODELS = {
    "MiniBio": ("MINIBIO >", 7358, 601, False),
    "MiniPro": ("MINIPRO >", 7358, 599, False),
    "lC1020FR": ("IC1020FR >", 0x1CBE, 0x00FF, False),  # TI's own DFU ids (LMDFUDeviceOpen)
    "NanoBio": ("NANOBIO >", 7358, 672, True),
    "NanoPro": ("NANOPRO >", 7358, 673, True),  # ids the code has no entry for
    "Photon": ("PHOTON >", 7358, 674, True),
    "Hyper": ("HYPER >", 7358, 716, True),
    "CaviTest": ("CAVITEST >", 1105, 781, False),
}

# NIST P-256 (y^2 = x^3 - 3x + b over p); G is the point of private key 1
P = 2**256 - 2**224 + 2**192 + 2**96 - 1
B = 0x5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B
G = (0x6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296,
     0x4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5)


def ec_add(p1, p2):
    if p1 is None or p2 is None:
        return p1 or p2
    (x1, y1), (x2, y2) = p1, p2
    if x1 == x2 and (y1 + y2) % P == 0:
        return None
    if p1 == p2:
        slope = (3 * x1 * x1 - 3) * pow(2 * y1, -1, P) % P
    else:
        slope = (y2 - y1) * pow(x2 - x1, -1, P) % P
    x3 = (slope * slope - x1 - x2) % P
    return x3, (slope * (x1 - x3) - y1) % P


def ec_mul(k, point):
    result = None
    while k:
        if k & 1:
            result = ec_add(result, point)
        point = ec_add(point, point)
        k >>= 1
    return result


def crc16(data):
    """CRC-16/MODBUS, low byte first."""
    crc = 0xFFFF
    for byte in data:
        crc ^= byte
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return struct.pack("<H", crc)


def esp_version(image):
    """The version in an ESP32 app image: esp_app_desc_t (magic 0xABCD5432) after the 24-byte
    image header and the first 8-byte segment header, its version[32] at offset 48."""
    if len(image) >= 80 and image[0] == 0xE9 and image[32:36] == struct.pack("<I", 0xABCD5432):
        return image[48:80].split(b"\0")[0].decode("ascii", "replace")
    return None


class Incubator:
    def __init__(self, a):
        self.a = a
        self.prompt, self.vid, self.pid, self.board = MODELS[a.model]
        self.name = self.prompt[:-2]
        self.link = os.path.join(a.dir, a.port)
        base = os.path.join(a.state, a.port)
        self.dfu_file, self.wifi_file, self.tty_file = base + ".dfu", base + ".wifi", base + ".tty"
        self.flash_file = base + ".flash"
        self.serial, self.lot, self.oem = a.serial, a.lot, a.oem
        self.clock_offset = datetime.datetime.strptime(a.clock, "%Y-%m-%d %H:%M") - datetime.datetime.now()
        self.tickets = [self.clock() - datetime.timedelta(hours=2 * i) for i in range(a.tickets, 0, -1)]
        self.correction = 0.0
        self.leds_calibrated = False
        self.blocked = False
        self.boot()

    def boot(self):
        self.started = time.monotonic()
        self.auth = False
        self.modbus = False
        self.session = None  # (session key, host point Base64 ASCII)

    def clock(self):
        return datetime.datetime.now() + self.clock_offset

    def wifi_version(self):
        try:
            with open(self.wifi_file, "rb") as f:
                return esp_version(f.read()) or "UNKNOWN"
        except OSError:
            return self.a.wifi

    # ---- text protocol: each answer ends with the model's prompt ----
    def command(self, cmd):
        if cmd in ("", "EXITMODBUS"):
            return ""
        if cmd == "GET FIRMWIFI VERSION" and self.board:
            return "FIRMWIFI VERSION: " + self.wifi_version()
        if cmd.startswith("TIME:"):
            try:
                t = datetime.datetime.strptime(cmd[5:], "%H.%M.%d.%m.%y")
            except ValueError:
                return "TIME ERROR"
            self.clock_offset = t - datetime.datetime.now()
            return "Clock setting: " + self.clock().strftime("%d/%m/%y - %H:%M")
        if cmd.startswith("pass:"):
            self.auth = cmd[5:] == "development"
            return "PASS OK" if self.auth else "PASS ERROR"
        if cmd.startswith("verif"):
            return self.verif(cmd)
        if cmd == "STATUS":
            return self.status()
        if cmd == "INTTEST":
            return ("Heater: OK\r\nBlock sensor: %.1f C OK\r\nLEDs: %s\r\nINTTEST OK"
                    % (self.temperature(), "calibrated" if self.leds_calibrated else "NOT CALIBRATED"))
        if cmd == "BITEST":
            return "BI reader at %.1f C: OK\r\nBITEST OK" % self.temperature()
        if cmd == "PPTEST":
            return "Process challenge at %.1f C: OK\r\nPPTEST OK" % self.temperature()
        if cmd == "PRINT TICKETS":
            return "\r\n".join("TICKET %d: %s RESULT NEGATIVE" % (i + 1, t.strftime("%d/%m/%y %H:%M"))
                               for i, t in enumerate(self.tickets)) or "NO TICKETS"
        if cmd == "OEM":
            return "OEM: " + self.oem
        if cmd == "TICK_COUNT":
            ms = int((time.monotonic() - self.started) * 1000)
            rtc = int((self.clock() - datetime.datetime(2000, 1, 1)).total_seconds() * 1000)
            return "%s_%s-%s-%d-%d" % (self.name, self.lot, self.serial, ms, rtc)
        if cmd.startswith(("serial:", "lot:", "led calib", "PPRODBLOCK", "FACTORY_RESET", "DELETE_TICKETS")):
            return self.privileged(cmd) if self.auth else "ACCESS DENIED"
        return "UNKNOWN COMMAND: " + cmd

    def privileged(self, cmd):
        if cmd.startswith("serial:"):
            self.serial = cmd[7:]
            return "Serial Number: " + self.serial
        if cmd.startswith("lot:"):
            self.lot = cmd[4:]
            return "Lot Number: " + self.lot
        if cmd == "led calib":
            if self.leds_calibrated:
                return "LEDs OK. No es necesario calibrar"
            self.leds_calibrated = True
            return "Calibracion de LEDs realizada"
        if cmd == "PPRODBLOCK":
            self.blocked = True
            return "PRODUCTION BLOCK ON"
        if cmd == "FACTORY_RESET":
            self.tickets, self.blocked, self.correction = [], False, 0.0
            return "RESET DE FABRICA REALIZADO"
        if cmd == "DELETE_TICKETS":
            n, self.tickets = len(self.tickets), []
            return "%d TICKETS DELETED" % n
        return "UNKNOWN COMMAND: " + cmd

    def temperature(self):
        return self.a.temp + self.correction

    def verif(self, cmd):
        if cmd == "verif report":
            return "Verification report: block %.1f C, correction %+.1f C" % (self.temperature(), self.correction)
        try:
            reference = float(cmd[6:])
        except ValueError:
            return "VERIF ERROR"
        self.correction = reference - self.a.temp
        return "Verification done: reference %.1f C, correction %+.1f C" % (reference, self.correction)

    def status(self):
        lines = ["Model: " + self.name, "Serial Number: " + self.serial, "Lot Number: " + self.lot,
                 "Clock: " + self.clock().strftime("%d/%m/%y %H:%M"), "OEM: " + self.oem,
                 "Tickets: %d" % len(self.tickets), "Up: %d s" % (time.monotonic() - self.started),
                 "Block: %.1f C" % self.temperature(), "Production block: " + ("ON" if self.blocked else "OFF")]
        if os.path.exists(self.flash_file):
            lines.append("Firmware: %d bytes" % os.path.getsize(self.flash_file))
        if self.board:
            lines.append("Wireless: " + self.wifi_version())
        return "\r\n".join(lines)

    # ---- MODBUS: the device side of Crypto's key exchange ----
    def frame(self, data):
        if data.strip(b"\r\n") == b"EXITMODBUS":
            self.modbus = False
            return ("\r\n" + self.prompt).encode()
        if not data.strip(b"\r\n"):
            return b""
        if len(data) == 70 and data[0] == 0x01 and data[66:] == crc16(data[:66]) + b"\n\r":
            return self.key_exchange(data[1:66])
        if self.session and len(data) > 8:
            request, tag = data[:-8], data[-8:]
            key, host_b64 = self.session
            good = hmac.compare_digest(hmac.new(key, host_b64 + request, hashlib.sha256).digest()[:8], tag)
            self.auth = good
            if good:
                return b"\x40" + request
        # Modbus exception 01 (illegal function): no session, or the tag does not hold
        refusal = bytes([data[0], (data[1] if len(data) > 1 else 0) | 0x80, 0x01])
        return refusal + crc16(refusal)

    def key_exchange(self, host_point):
        x, y = int.from_bytes(host_point[1:33], "big"), int.from_bytes(host_point[33:], "big")
        if host_point[0] != 4 or (y * y - (x * x * x - 3 * x + B)) % P:
            self.session = None
            return b""
        shared = ec_mul(self.a.key, (x, y))
        key = hashlib.sha256(shared[0].to_bytes(32, "big")).digest()
        self.session = (key, base64.b64encode(host_point))
        # the point it presents is always G, the point of private key 1
        body = b"\x01\x04" + G[0].to_bytes(32, "big") + G[1].to_bytes(32, "big")
        return body + crc16(body) + b"\n\r"

    # ---- the line, the boot loader, the main loop ----
    def make_link(self):
        if os.path.lexists(self.link):
            os.unlink(self.link)
        os.symlink(self.slave_name, self.link)

    def enter_dfu(self):
        self.in_dfu = True
        if os.path.lexists(self.link):
            os.unlink(self.link)
        with open(self.dfu_file, "w") as f:
            f.write("%d %d\n" % (self.vid, self.pid))

    def cleanup(self, *_):
        for path in (self.link, self.tty_file, self.dfu_file):
            if os.path.lexists(path):
                os.unlink(path)
        sys.exit(0)

    def run(self):
        os.makedirs(self.a.state, exist_ok=True)
        for path in (self.dfu_file, self.flash_file, self.wifi_file):
            if os.path.exists(path):
                os.unlink(path)
        self.master, slave = pty.openpty()
        tty.setraw(slave)  # kept open: the line stays up while BioUpdate closes and reopens it
        self.slave_name = os.ttyname(slave)
        with open(self.tty_file, "w") as f:
            f.write(self.slave_name + "\n")
        signal.signal(signal.SIGTERM, self.cleanup)
        signal.signal(signal.SIGINT, self.cleanup)
        self.in_dfu = False
        if self.a.dfu:
            self.enter_dfu()
        else:
            self.make_link()
        print("%s on %s -> %s (state %s)" % (self.a.model, self.link, self.slave_name, self.a.state), flush=True)
        line, last_term, frame = b"", None, b""
        while True:
            readable = select.select([self.master], [], [], 0.03)[0]
            data = os.read(self.master, 4096) if readable else b""
            if self.in_dfu:
                # in the boot loader the serial line is gone; a DFU close with reset starts the application
                if not os.path.exists(self.dfu_file):
                    self.in_dfu = False
                    self.boot()
                    self.make_link()
                    line, last_term, frame = b"", None, b""
                continue
            if self.modbus:
                if data:
                    frame += data  # a frame ends with 30 ms of silence
                elif frame:
                    os.write(self.master, self.frame(frame))
                    frame = b""
                continue
            for i, c in enumerate(data):
                ch = bytes([c])
                if ch in b"\r\n":
                    if not line and last_term not in (None, ch):
                        last_term = None  # second half of "\r\n" or "\n\r"
                        continue
                    last_term = ch
                    self.answer(line.decode("latin-1").strip())
                    line = b""
                    if self.modbus:
                        frame = data[i + 1:]
                        break
                    if self.in_dfu:
                        break
                else:
                    line += ch
                    last_term = None

    def answer(self, cmd):
        if cmd == "MODBUS":
            self.modbus, self.session, self.auth = True, None, False
            os.write(self.master, b"MODBUS OK\r\n")
        elif cmd == "FIRMWARE DOWNLOAD":
            os.write(self.master, b"FIRMWARE UPDATE STARTED\r\n")
            self.enter_dfu()
        else:
            reply = self.command(cmd)
            os.write(self.master, (reply + "\r\n" if reply else "\r\n").encode("latin-1") + self.prompt.encode())


def main():
    ap = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    ap.add_argument("model", choices=sorted(MODELS))
    ap.add_argument("--port", default="COM7", help="name of the link to the pty (COMn)")
    ap.add_argument("--dir", default=".", help="folder for the link: where BioUpdate (or the test) runs")
    ap.add_argument("--state", default=os.environ.get("TEXAS_STATE") or "/tmp/texas-state")
    ap.add_argument("--serial", default="0001")
    ap.add_argument("--lot", default="L001")
    ap.add_argument("--oem", default="EVNORIA")
    ap.add_argument("--tickets", type=int, default=3)
    ap.add_argument("--clock", default="2000-01-01 00:00", help="RTC at start, YYYY-MM-DD HH:MM")
    ap.add_argument("--temp", type=float, default=60.0, help="block temperature, C")
    ap.add_argument("--wifi", default="105.001", help="wireless board version until wupdater flashes it")
    ap.add_argument("--key", type=int, default=1,
                    help="MODBUS private key; the device still presents G (the point of key 1), "
                         "so any other key makes the host's tag fail")
    ap.add_argument("--dfu", action="store_true", help="start in the boot loader (a DFU0 row)")
    Incubator(ap.parse_args()).run()


if __name__ == "__main__":
    main()
