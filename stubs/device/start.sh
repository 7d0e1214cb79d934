#!/usr/bin/env bash
# STAND-IN of the device's boot, run inside the device sandbox:  sudo bash stubs/device/sandbox.sh stubs/device/start.sh [args]
# Starts the daemon (Checkbox20_Device, with the args the boot gives it: none, "nosleep" or "uimon"), which starts the UI
# stand-in /opt/Checkbox20/checkbox-ui and the app Checkbox20; the terminal then is the keypad (keypad here), screens
# are printed by the UI stand-in as "UI ..." lines. The run ends with the keypad (q or end of input), or when the
# device reboots (exit 190) or powers off (191). The device's data (/mnt/userdata) lives in memory unless
# DEVICE_USERDATA=<host dir> keeps it, then a next run boots as after a reboot. Build first: dotnet build Checkbox.slnx.
here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
for p in Checkbox20_Device Checkbox20; do
  command -v $p >/dev/null || { echo "device start: $p is not built (dotnet build Checkbox.slnx)" >&2; exit 1; }
done
# the device's system bus with wpa_supplicant on it: their stand-in (stubs/wpa_supplicant), when dbus-daemon is installed
if command -v dbus-daemon >/dev/null; then
  mkdir -p /run/dbus && sh "$here/../wpa_supplicant/run.sh" /run/dbus/system_bus_socket >/dev/null 2>&1 &
  export DBUS_SYSTEM_BUS_ADDRESS=unix:path=/run/dbus/system_bus_socket
fi
Checkbox20_Device "$@" &
exec python3 "$here/keypad"
