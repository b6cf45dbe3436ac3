#!/usr/bin/env python3
"""Stand-in for the hand-held patrol meter (or the terminal) that ZYF1Comm drives.

    python3 stubs/meter.py --id 300 --version 1.2.3 --records FILE --state FILE [--terminal] [--noise N]
                           [--mute N] [--baud N]

Opens a pseudo-terminal, prints the path of its port (ZYF1Comm's COMPort) and answers the
frames ZYF1Comm sends, from its own state. A frame is 7F, device ID (high byte first), command,
two length bytes, payload, 16-bit sum of the bytes between the flag and the sum, 7F; inside it
7F travels as 7E 5E and 7E as 7E 5D. A reply has the same layout with a result byte in place of
the command. A frame with a wrong sum, a wrong length or another meter's ID gets no answer; the
ID FFFF asks every meter for its ID.

The records file holds a record a line:
  meter:    SPOTCARD PERSONCARD YYYY-MM-DDTHH:MM:SS [N:item:value | L:item:value ...]
  terminal: PROBEID CARD YYYY-MM-DDTHH:MM:SS
with cards as hex digits. A date is taken as its numbers, so an impossible one can be stored.
It also keeps what the route-loading commands carry (title, patrol men, spots, machines,
plants, name tables, fingerprint templates, font and resource blocks, GPRS settings) and
answers result 0. After every command the state file is rewritten as key=value lines.
--noise N puts a stray byte before the first N replies. --mute N answers only the first N
frames, then stays silent. --baud N sends each reply at the pace of a line of N baud (ten bits a
byte) rather than at once.
"""
import argparse
import os
import re
import time
import tty
from datetime import datetime

ap = argparse.ArgumentParser()
ap.add_argument("--id", type=int, required=True)
ap.add_argument("--version", default="1.0.0")
ap.add_argument("--records", required=True)
ap.add_argument("--state", required=True)
ap.add_argument("--terminal", action="store_true")
ap.add_argument("--noise", type=int, default=0)
ap.add_argument("--mute", type=int, default=-1)
ap.add_argument("--baud", type=int, default=0)
opts = ap.parse_args()

state = {"id": str(opts.id), "clock": "", "records": "0"}
records = []


def be(value, size):
    return (value & ((1 << (8 * size)) - 1)).to_bytes(size, "big")


def numbers(text):
    return [int(n) for n in re.split(r"[-T:]", text)]


def meter_record(fields):
    """The 174-byte record CPatrolData reads: person card at 6, spot card at 14, time at 18
    (year - 2000, month, day, hour, minute, second), then fifteen 10-byte items from 24."""
    r = bytearray(174)
    r[6:10] = be(int(fields[1], 16), 4)
    r[14:18] = be(int(fields[0], 16), 4)
    t = numbers(fields[2])
    r[18:24] = bytes([t[0] - 2000] + t[1:6])
    for i, item in enumerate(fields[3:18]):
        kind, index, value = item.split(":")
        at = 24 + 10 * i
        r[at + 2:at + 4] = be(int(index), 2)
        if kind == "L":
            r[at:at + 2] = be(1, 2)
            r[at + 4] = int(value)
        else:
            v = float(value)
            whole = int(v)
            fraction = round(abs(v - whole) * 10000)
            r[at + 4:at + 8] = be(-2 ** 31 if v < 0 and whole == 0 else whole, 4)
            r[at + 8:at + 10] = be(fraction, 2)
    return bytes(r)


def terminal_item(fields):
    """The 10-byte item GetTerminalDataEventArgs reads: probe, card, seconds since 2000."""
    seconds = int((datetime(*numbers(fields[2])) - datetime(2000, 1, 1)).total_seconds())
    return be(int(fields[0]), 2) + be(int(fields[1], 16), 4) + be(seconds, 4)


def load_records():
    with open(opts.records) as f:
        for line in f:
            fields = line.split()
            if fields and not fields[0].startswith("#"):
                records.append(terminal_item(fields) if opts.terminal else meter_record(fields))


def save_state():
    state["records"] = str(len(records))
    tmp = opts.state + ".tmp"
    with open(tmp, "w") as f:
        f.writelines("%s=%s\n" % kv for kv in sorted(state.items()))
    os.replace(tmp, opts.state)


def set_clock(p):
    state["clock"] = "%d%d%d%d-%02d-%02d %02d:%02d:00" % tuple(p[:8])
    return 0, b""


def version(p):
    return 0, bytes(int(n) for n in opts.version.split("."))


def count(p):
    return 0, be(len(records), 4 if opts.terminal else 2)


def record(p):
    index = int.from_bytes(p, "big")
    if index >= len(records):
        return 1, b""
    return 0, records[index]


def clear(p):
    records.clear()
    return 0, b""


def text(b):
    return b.split(b"\0")[0].decode("utf-8", "replace")


def card(b):
    return b[-4:].hex().upper()


def number(limit, fraction):
    """A value split as CCheckItemInfo splits it: whole part, and ten-thousandths."""
    whole = int.from_bytes(limit, "big", signed=True)
    part = int.from_bytes(fraction, "big") / 10000
    value = -part if whole == -2 ** 31 else whole + part if whole >= 0 else whole - part
    return ("%.4f" % value).rstrip("0").rstrip(".")


def items(p, total):
    """The 22-byte check items: logic type, unit, item name, six order bytes, then either three
    limits (a numeric item) or the default value at 13 (a logic item)."""
    out = []
    for i in range(total):
        it = p[22 * i:22 * i + 22]
        head = "%d:%d" % (it[2], it[3])
        if int.from_bytes(it[0:2], "big"):
            options = ",".join(str(o) for o in it[4:9].split(b"\xff")[0])
            out.append("L:%s:%s:%d" % (head, options, it[13]))
        else:
            out.append("N:%s:%s" % (head, ":".join(number(it[10 + 4 * k:14 + 4 * k], it[4 + 2 * k:6 + 2 * k]) for k in range(3))))
    return " ".join(out)


def keep(key, value):
    state[key] = value
    return 0, b""


def spot_or_machine(p):
    index, finger, total = (int.from_bytes(p[k:k + 2], "big") for k in (0, 2, 4))
    if len(p) == 0x16C:
        return keep("spot.%d" % index, "%s|%s|%d|%s" % (text(p[6:26]), card(p[26:34]), finger, items(p[34:], total)))
    return keep("machine.%d" % index, "%s|%d|%s" % (text(p[6:36]), finger, items(p[36:], total)))


def plant(p):
    devices = [int.from_bytes(p[38 + 2 * i:40 + 2 * i], "big") for i in range(p[1])]
    return keep("plant.%d" % p[0], "%s|%s|%d|%s" % (text(p[8:38]), card(p[4:8]), p[2], ",".join(map(str, devices))))


def user(p):
    fingers = [int.from_bytes(p[k:k + 2], "big") for k in (19, 21, 23, 25)]
    return keep("user.%d" % p[0], "%s|%s|%s" % (text(p[1:11]), card(p[11:19]), ",".join(map(str, fingers))))


fingers = {}


def finger_state(p):
    bitmap = bytearray(32)
    for slot in fingers:
        bitmap[slot // 8] |= 1 << (slot % 8)
    return 0, be(len(bitmap), 2) + bytes(bitmap)


def finger_write(p):
    slot = int.from_bytes(p[0:2], "big")
    if slot >= 256:
        return 1, b""
    fingers[slot] = p[2:]
    return keep("fingers", ",".join(map(str, sorted(fingers))))


def finger_read(p):
    slot = int.from_bytes(p[0:2], "big")
    return (0, fingers[slot]) if slot in fingers else (1, b"")


def finger_clear(p):
    fingers.clear()
    return keep("fingers", "")


def block(key):
    """A font or resource block: a 4-byte offset, then its bytes, kept at that offset."""
    def write(p):
        offset, data = int.from_bytes(p[0:4], "big"), p[4:]
        image = bytearray.fromhex(state.get(key, ""))
        image.extend(bytes(max(0, offset + len(data) - len(image))))
        image[offset:offset + len(data)] = data
        return keep(key, image.hex())
    return write


def gprs(p):
    lines = {"gprs.host": p[0:79], "gprs.port": p[80:87], "gprs.apn": p[96:160]}
    if len(p) == 288:
        lines["gprs.login"] = p[160:288]
    for key, b in lines.items():
        state[key] = text(b).rstrip("\r")
    return 0, b""


COMMANDS = {0x20: lambda p: (0, b""), 0x22: set_clock, 0x31: version, 0x25: count, 0x23: record, 0x26: clear,
            0x29: lambda p: keep("title", text(p)), 0x27: user, 0x40: lambda p: keep("current_user", str(p[0])),
            0x30: spot_or_machine, 0x44: plant,
            0x50: lambda p: keep("item.%d" % p[0], text(p[2:])), 0x51: lambda p: keep("option.%d" % p[0], text(p[2:])),
            0x52: lambda p: keep("unit.%d" % p[0], text(p[2:])),
            0x62: finger_state, 0x64: finger_write, 0x63: finger_read, 0x61: finger_clear,
            0x32: block("font"), 0x34: block("resource"), 0x73: gprs}


def escape(data):
    return data.replace(b"\x7e", b"\x7e\x5d").replace(b"\x7f", b"\x7e\x5e")


def unescape(data):
    return data.replace(b"\x7e\x5e", b"\x7f").replace(b"\x7e\x5d", b"\x7e")


def answer(body):
    """The reply to one unescaped frame body, or None for silence."""
    if len(body) < 7 or int.from_bytes(body[-2:], "big") != sum(body[:-2]) & 0xFFFF:
        return None
    device, command, length = int.from_bytes(body[0:2], "big"), body[2], int.from_bytes(body[3:5], "big")
    payload = body[5:-2]
    if length != len(payload) or command not in COMMANDS:
        return None
    if device != opts.id and not (command == 0x20 and device == 0xFFFF):
        return None
    result, data = COMMANDS[command](payload)
    save_state()
    reply = be(opts.id, 2) + bytes([result]) + be(len(data), 2) + data
    return b"\x7f" + escape(reply + be(sum(reply), 2)) + b"\x7f"


def main():
    load_records()
    save_state()
    master, slave = os.openpty()
    tty.setraw(slave)
    print(os.ttyname(slave), flush=True)
    noise, buf = opts.noise, b""
    while True:
        buf += os.read(master, 4096)
        while True:
            start = buf.find(b"\x7f")
            end = buf.find(b"\x7f", start + 1)
            if start < 0 or end < 0:
                buf = buf[start:] if start >= 0 else b""
                break
            if end == start + 1:
                buf = buf[end:]
                continue
            reply = answer(unescape(buf[start + 1:end]))
            buf = buf[end + 1:]
            if reply is not None and opts.mute != 0:
                opts.mute -= 1
                if noise > 0:
                    noise -= 1
                    reply = b"\x00" + reply
                step = 16 if opts.baud else len(reply)
                for at in range(0, len(reply), step):
                    os.write(master, reply[at:at + step])
                    time.sleep(step * 10 / opts.baud if opts.baud else 0)


if __name__ == "__main__":
    main()
