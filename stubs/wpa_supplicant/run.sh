#!/bin/sh
# STAND-IN of the device's system bus with wpa_supplicant on it (not the real ones):
# starts a private dbus-daemon listening on the socket SOCKET and the wpa_supplicant stand-in on it,
# and stops both when it ends. Point the device code at it with
#   DBUS_SYSTEM_BUS_ADDRESS=unix:path=SOCKET
# Usage: run.sh SOCKET [SSID:SIGNAL:PASSPHRASE ...]   (see wpa_supplicant_stub.py)
set -e
socket="$1"; shift
rm -f "$socket"
dbus-daemon --session --nofork --nopidfile --address="unix:path=$socket" &
bus=$!
trap 'kill $stub $bus 2>/dev/null' EXIT INT TERM
while [ ! -S "$socket" ]; do sleep 0.1; done
DBUS_SYSTEM_BUS_ADDRESS="unix:path=$socket" /usr/bin/python3 "$(dirname "$0")/wpa_supplicant_stub.py" "$@" &
stub=$!
wait $stub
