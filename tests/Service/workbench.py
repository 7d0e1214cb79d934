"""The Workbench PC at the device's USB port, for the service tests; run inside the device's mount namespace.
Plugs the cable (the gadget tty /dev/ttyGS0 becomes one end of a pty, the USB controller reports "configured"), then
sends one Workbench request a line read from stdin, "<request id> [payload]", as a PrtclFrame and prints the reply.
End of input pulls the cable."""
import os, select, sys, tty

master, slave = os.openpty()
tty.setraw(slave)
os.remove("/dev/ttyGS0") if os.path.lexists("/dev/ttyGS0") else None
os.symlink(os.ttyname(slave), "/dev/ttyGS0")
UDC = "/sys/class/udc/ci_hdrc.1/state"
open(UDC, "w").write("configured\n")
print("plugged", flush=True)

for line in sys.stdin:
    code, _, payload = line.rstrip("\n").partition(" ")
    body = f"{int(code):02X};{payload};".encode()
    os.write(master, b"\x02" + body + f"{sum(body) % 256:02X}".encode() + b"\x03")
    reply = b""
    while not reply.endswith(b"\x03") and select.select([master], [], [], 10)[0]:
        reply += os.read(master, 1024)
    print("reply " + reply.decode(errors="replace").strip("\x02\x03"), flush=True)

open(UDC, "w").write("not attached\n")
os.remove("/dev/ttyGS0")
