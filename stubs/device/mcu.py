#!/usr/bin/env python3
"""STAND-IN of the transponder-reader MCU behind the device's UART /dev/ttymxc1 (the real MCU and its firmware are not
in this repository). It opens a pseudo-terminal, links its slave to --link, and answers as the MCU does:

user program (as the daemon's DeviceControl drives it): frames STX hh;data;cs[;] ETX (a trailing STX also ends one)
  02 read NFC tag, 03 write RFID tag, 04 write NFC tag, 05 read RFID tag with UID, 0B version, 0F enter bootloader;
bootloader (as Syvetra.FwComm drives it): SOH <id hex> ; <cmd> [params], answered by ':' and then
  t probe, i ids, n name, v/u boot/user version, g block size, m memory size, a status, e erase, b program block,
  l start bootloader-loader, r reset to the user program, d read flash, f flash ranges.

Files in --state DIR (whoever runs the stand-in sets the first two):
  tag        the tag lying on the reader, "key=value" lines: type (rfid|nfc), name, expire (dd.MM.yyyy, empty = none),
             serial, uid; no file = no tag (default). Writing a tag rewrites this file.
  nak        while it exists, every program block ('b') is answered with NAK '#'.
  flash.bin  the flash image (erased = 0xFF), kept across runs. Versions are read from the image: the user program
             carries "version=V<a.b.c>," and the bootloader "bootversion=V<a.b.c>," (a new image's marker counts).
  mode       "user" or "boot", written on each change.
"""
import argparse, os, re, select, termios, tty

STX, ETX, SOH = 0x02, 0x03, 0x01
MCU_ID, NAME, BLOCK, MEM = 1, "Transponder", 256, 0x10000
HEADER = 8 + 4

p = argparse.ArgumentParser()
p.add_argument("--link", required=True)
p.add_argument("--state", required=True)
a = p.parse_args()
os.makedirs(a.state, exist_ok=True)
st = lambda n: os.path.join(a.state, n)

flash_path = st("flash.bin")
if not os.path.exists(flash_path):  # as delivered: bootloader 0.1.0 and user program 0.0.18
    img = bytearray(b"\xff" * MEM)
    img[0x0100:0x0100 + 19] = b"bootversion=V0.1.0,"
    img[0x2100:0x2100 + 16] = b"version=V0.0.18,"
    open(flash_path, "wb").write(img)
flash = bytearray(open(flash_path, "rb").read())


def save_flash():
    with open(flash_path + ".tmp", "wb") as f:
        f.write(flash)
    os.replace(flash_path + ".tmp", flash_path)


def version(kind):
    m = re.search(rb"bootversion=V([0-9.]+)," if kind == "boot" else rb"(?<!boot)version=V([0-9.]+),", flash)
    return m.group(1).decode() if m else ""


master, slave = os.openpty()
tty.setraw(slave)
attr = termios.tcgetattr(slave)
attr[3] &= ~termios.ECHO
termios.tcsetattr(slave, termios.TCSANOW, attr)
if os.path.lexists(a.link):
    os.remove(a.link)
os.symlink(os.ttyname(slave), a.link)

mode = "user" if version("user") else "boot"
boot_version = version("boot")


def set_mode(m):
    global mode
    mode = m
    open(st("mode"), "w").write(m + "\n")


set_mode(mode)


def send(data):
    os.write(master, data if isinstance(data, bytes) else data.encode("latin-1"))


def read_tag():
    try:
        lines = open(st("tag")).read().splitlines()
    except FileNotFoundError:
        return None
    return dict(l.split("=", 1) for l in lines if "=" in l)


def write_tag(tag):
    open(st("tag"), "w").write("".join(f"{k}={v}\n" for k, v in tag.items()))


def reply(req, data):
    body = f"{req:02X};{data};"
    send("\x02" + body + f"{sum(body.encode('latin-1')) & 0xFF:02X}" + "\x03")


def user_request(frame):
    m = re.match(r"([0-9A-Fa-f]{2});(.*);[0-9A-Fa-f]{2};?$", frame, re.S)
    if not m:
        return
    req, data = int(m.group(1), 16), m.group(2)
    fields = dict(f.split("=", 1) for f in data.split(",") if "=" in f)
    tag = read_tag()
    if req == 0x0F:
        set_mode("boot")
    elif req == 0x0B:
        reply(req, f"version=V{version('user')},")
    elif req == 0x05:
        if tag and tag.get("type", "rfid") == "rfid":
            d = tag.get("expire", "")
            exp = f"{int(d[6:10]) - 2000:02X}{int(d[3:5]):02X}{int(d[0:2]):02X}" if d else "636363"
            uid = f"uid={tag['uid']}," if tag.get("uid") else ""
            reply(req, f"name={tag.get('name', '')},expire={exp},serial={tag.get('serial', '')},{uid}")
        else:
            reply(req, "NO_TAG")  # shorter than a tag record: no tag
    elif req == 0x02:
        if tag and tag.get("type") == "nfc":
            reply(req, f"SERIAL={tag.get('serial', '')},NAME={tag.get('name', '')},EXPIRY={tag.get('expire', '')}")
        else:
            reply(req, "NO_TAG")  # shorter than a tag record: no tag
    elif req in (0x03, 0x04):
        want = "rfid" if req == 0x03 else "nfc"
        if not tag or tag.get("type", "rfid") != want:
            reply(req, "status=write error")
            return
        if req == 0x03:
            e = fields.get("expire", "636363")
            tag["expire"] = "" if e == "636363" else f"{int(e[4:6], 16):02d}.{int(e[2:4], 16):02d}.{2000 + int(e[0:2], 16)}"
            tag["name"] = fields.get("name", "")
            tag["torvedex_mst"] = fields.get("torvedex_mst", "0")
        else:
            tag["name"], tag["expire"] = fields.get("NAME", ""), fields.get("EXPIRY", "")
        write_tag(tag)
        reply(req, "status=TAG_OK")
    else:
        reply(req, "status=UNKNOWN")


# --- bootloader ---
PARAMS = {"e": 16, "d": 16, "b": HEADER + BLOCK + 2}


def boot_command(dev, cmd, params):
    global boot_version
    q = lambda v: send(f"~{v}~")
    if cmd == "t":
        return
    if cmd == "i":
        send(f"{MCU_ID:X}:")
    elif cmd == "n":
        q(NAME)
    elif cmd == "v":
        q(boot_version)
    elif cmd == "u":
        q(version("user"))
    elif cmd == "g":
        q(BLOCK)
    elif cmd == "m":
        q(MEM)
    elif cmd == "a":
        q("OK")
    elif cmd == "f":
        q(f"0x{0:08X}0x{MEM - 1:08X}")
    elif cmd == "e":
        start, end = int(params[:8], 16), int(params[8:], 16)
        if start % BLOCK or (end + 1) % BLOCK or end >= MEM or start > end:
            send("#")
            return
        flash[start:end + 1] = b"\xff" * (end + 1 - start)
        save_flash()
        send("*")
    elif cmd == "b":
        blk = params
        words = sum(blk[i] | blk[i + 1] << 8 for i in range(0, HEADER + BLOCK, 2)) & 0xFFFF
        addr = int.from_bytes(blk[8:12], "little")
        if (os.path.exists(st("nak")) or blk[:8] not in (b"*BINNEXT", b"*BINLAST") or addr % BLOCK
                or addr + BLOCK > MEM or words != blk[-2] | blk[-1] << 8):
            send("#")
            return
        for i in range(BLOCK):  # programming only clears bits, as flash does
            flash[addr + i] &= blk[HEADER + i]
        save_flash()
        send("*")
    elif cmd == "l":  # the bootloader-loader installs the new bootloader, which then starts
        boot_version = version("boot")
    elif cmd == "r":
        if version("user"):
            set_mode("user")
    elif cmd == "d":
        start, size = int(params[:8], 16), int(params[8:], 16)
        send(flash[start:start + size].hex().upper())


buf = bytearray()
pending = None
while True:
    select.select([master], [], [])
    try:
        buf += os.read(master, 4096)
    except OSError:
        continue
    while buf or pending:
        if mode == "user":
            s = buf.find(STX)
            if s < 0:
                buf.clear()
                break
            del buf[:s]
            e = next((i for i in range(1, len(buf)) if buf[i] in (ETX, STX)), -1)
            if e < 0:
                break
            frame = buf[1:e].decode("latin-1")
            del buf[:e + 1 if buf[e] == ETX else e]
            if buf[:1] == bytes([STX]) and not re.match(r"[0-9A-Fa-f]{2};", buf[1:4].decode("latin-1")):
                del buf[:1]  # the STX that ended a request is no new frame
            user_request(frame)
        elif pending:
            dev, cmd, n = pending
            if len(buf) < n:
                break
            params = bytes(buf[:n])
            del buf[:n]
            pending = None
            boot_command(dev, cmd, params)
        else:
            s = buf.find(SOH)
            if s < 0:
                buf.clear()
                break
            m = re.match(rb"\x01([0-9A-Fa-f]{1,2});(.)", buf[s:], re.S)
            if not m:
                if len(buf) - s > 4 or re.search(rb"[^0-9A-Fa-f;]", buf[s + 1:]):
                    del buf[:s + 1]
                    continue
                del buf[:s]
                break
            dev, cmd = int(m.group(1), 16), m.group(2).decode("latin-1")
            del buf[:s + m.end()]
            if cmd == "t" or dev in (0, MCU_ID):
                send(":")
                pending = (dev, cmd, PARAMS.get(cmd, 0))
