#!/usr/bin/env bash
# STAND-IN of the device (Checkbox20 board): runs one command in a private mount and PID namespace laid out like the
# device, so the device code keeps its fixed paths and shell commands and nothing reaches this machine.
#   usage (as root, from anywhere):  bash stubs/device/sandbox.sh <command...>
# Exit code = the command's; a `reboot` inside ends the run with 190, a `poweroff` with 191.
# Inside: /mnt/userdata, /media, /dev/input, /tmp, /run are fresh tmpfs; /etc /opt /usr/bin /usr/sbin /var /home and the
# sysfs trees /sys/{class,bus,devices,power} are overlays (or fresh tmpfs) whose writes stay in memory; /bin/ash = dash; machine commands
# are shims (shim.sh); /dev/ttymxc1 is the simulated MCU (mcu.py). $DEVICE_SANDBOX (= /run/device-sandbox) holds
# shims.log, mail/ (one file per sendmail message), state/ (shim state) and mcu/ (MCU control, see mcu.py).
# More files of the device image go under stubs/device/rootfs/{etc,opt,mnt/userdata,media}/ (copied in at start).
# Optional: DEVICE_USERDATA=<dir> keeps /mnt/userdata in that host directory across runs (the device's data survives a
# reboot); DEVICE_ROOTFS=<dir> holds more files laid out as rootfs/ (copied in after it). The daemon, the app and the
# loader come from the repository's build output; /opt/Checkbox20/checkbox-ui is the UI stand-in (checkbox-ui here).
set -euo pipefail
here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)

if [ "${1:-}" != "--inside" ]; then
  [ $# -gt 0 ] || { echo "usage: $0 <command...>" >&2; exit 2; }
  [ "$(id -u)" = 0 ] || { echo "device sandbox: needs root (unshare -m)" >&2; exit 1; }
  exec unshare --mount --pid --fork --mount-proc --propagation private bash "$here/sandbox.sh" --inside "$PWD" "$@"
fi
shift; cwd=$1; shift

# --- file systems (all mounts are private to this namespace) ---
mount -t tmpfs -o mode=755 sandbox-run /run
sb=/run/device-sandbox; L=$sb/layers
mkdir -p $L $sb/state $sb/mail $sb/mcu
overlay() {  # overlay <dir>: writes go to $L/<name>/u
  local n; n=$(echo "$1" | tr / _)
  mkdir -p "$L/$n/u" "$L/$n/w"
  mount -t overlay "sandbox$n" -o "lowerdir=$1,upperdir=$L/$n/u,workdir=$L/$n/w" "$1"
}
# name resolution files that a container runtime mounts into /etc stay visible (read-only) above the overlay
keep=""; for f in resolv.conf hosts; do mountpoint -q /etc/$f 2>/dev/null && { touch $L/$f; mount --bind /etc/$f $L/$f; keep="$keep $f"; }; done
for d in /etc /opt /usr/bin /usr/sbin /var /home; do [ -d $d ] && overlay $d; done
# a kernel that stacks no overlay on sysfs gets fresh tmpfs sysfs trees instead
for d in /sys/class /sys/bus /sys/devices /sys/power; do [ -d $d ] && { overlay $d 2>/dev/null || mount -t tmpfs "sandbox$(echo $d | tr / _)" $d; }; done
for f in $keep; do mount --bind $L/$f /etc/$f; mount -o remount,bind,ro /etc/$f; done
# the repository stays reachable where it is, also when its clone lies under /tmp, /mnt or /media
root=$(cd "$here/../.." && pwd); mkdir -p $L/repo && mount --bind "$root" $L/repo
# optional host directories (see the top): bound now, as they may lie under /tmp
for v in DEVICE_USERDATA DEVICE_ROOTFS; do [ -n "${!v:-}" ] && mkdir -p "${!v}" $L/$v && mount --bind "${!v}" $L/$v; done
mount -t tmpfs -o mode=1777 sandbox-tmp /tmp
mount -t tmpfs -o mode=755 sandbox-mnt /mnt && mkdir /mnt/userdata && mount -t tmpfs sandbox-userdata /mnt/userdata
[ -n "${DEVICE_USERDATA:-}" ] && mount --bind $L/DEVICE_USERDATA /mnt/userdata
mount -t tmpfs -o mode=755 sandbox-media /media
[ -e "$root/stubs/device/sandbox.sh" ] || { mkdir -p "$root" && mount --bind $L/repo "$root"; }
# /dev: fresh tmpfs with the usual nodes, an own pty instance and /dev/input
mkdir -p $L/dev && mount --rbind /dev $L/dev
mount -t tmpfs -o mode=755 sandbox-dev /dev
for n in null zero full random urandom tty; do touch /dev/$n; mount --bind $L/dev/$n /dev/$n; done
mkdir /dev/pts /dev/shm /dev/input
mount -t devpts -o newinstance,ptmxmode=0666,mode=620 devpts /dev/pts
ln -s pts/ptmx /dev/ptmx
mount -t tmpfs -o mode=1777 sandbox-shm /dev/shm
mount -t tmpfs sandbox-input /dev/input
ln -s /proc/self/fd /dev/fd; ln -s fd/0 /dev/stdin; ln -s fd/1 /dev/stdout; ln -s fd/2 /dev/stderr
umount -l $L/dev

# --- device image: shell, shims, files ---
ln -sf dash /usr/bin/ash
for c in reboot poweroff systemctl modprobe hwclock timedatectl hostapd_cli connmanctl bluetoothctl aplay rauc gpioget sendmail; do
  for d in /usr/bin /usr/sbin; do cp "$here/shim.sh" $d/$c; chmod 755 $d/$c; done
done
ln -sf "$here/usbstick" /usr/bin/udevadm  # stand-in of udev's event monitor, for the USB stick stand-in (usbstick)
echo $sb > /etc/device-sandbox
echo Checkbox20-00000 > /etc/hostname
printf 'interface=wlan0\nssid=Checkbox20-00000\nwpa_passphrase=Checkbox20\ncountry_code=AT\n' > /etc/hostapd.conf
mkdir -p /opt/Checkbox20/audio /opt/Checkbox20/translations /opt/Checkbox20/mail \
  /mnt/userdata/rtdata /mnt/userdata/logs /mnt/userdata/db /mnt/userdata/bluetooth
# programs the image ships, from the repository's build output when built: FwLoaderConsole as the daemon starts it
# and the daemon (Checkbox20_Device) that starts the app (Checkbox20) by name; the app's data ships with its build output
for exe in "$here/../../Prinozo/bin/Debug/net10.0/FwLoaderConsole" "$here/../../Checkbox20_Device/bin/Debug/net10.0/Checkbox20_Device" \
  "$here/../../Checkbox20/bin/Debug/net10.0/Checkbox20"; do [ -x "$exe" ] && ln -sf "$(realpath "$exe")" /usr/bin/; done
app=$here/../../Checkbox20/bin/Debug/net10.0; [ -f $app/Country-Info.xml ] && cp $app/Country-Info.xml /opt/Checkbox20/
ln -sf "$here/checkbox-ui" /opt/Checkbox20/checkbox-ui  # stand-in of the native UI program
for r in "$here/rootfs" ${DEVICE_ROOTFS:+$L/DEVICE_ROOTFS}; do
  [ -d "$r" ] && for d in etc opt mnt/userdata media; do [ -d "$r/$d" ] && cp -a "$r/$d/." /$d/; done
done

# --- sysfs as plain files, values of a healthy device (battery ~70 %, 25 °C, on battery) ---
put() { mkdir -p "$(dirname "$1")"; echo "$2" > "$1"; }
# input devices: none until their stand-ins add them (keypad: gpio-keys), as /dev/input
mkdir -p /sys/class/input && mount -t tmpfs sandbox-input-class /sys/class/input
put /sys/class/gpio/export ""; put /sys/class/gpio/unexport ""
for n in $(seq 0 159); do put /sys/class/gpio/gpio$n/direction in; put /sys/class/gpio/gpio$n/value 0; done
for n in 0 1 2; do
  put /sys/class/pwm/pwmchip$n/export ""; put /sys/class/pwm/pwmchip$n/npwm 1
  put /sys/class/pwm/pwmchip$n/pwm0/period 0; put /sys/class/pwm/pwmchip$n/pwm0/duty_cycle 0; put /sys/class/pwm/pwmchip$n/pwm0/enable 0
done
iio=/sys/bus/iio/devices/iio:device0
put $iio/in_voltage0_raw 1470; put $iio/in_voltage1_raw 1470; put $iio/in_voltage8_raw 1306; put $iio/in_voltage9_raw 1000
put /sys/class/backlight/backlight/max_brightness 4095
put /sys/class/backlight/backlight/brightness 2000; put /sys/class/backlight/backlight/actual_brightness 2000
ln -sf brightness /sys/class/backlight/backlight/actual_brightness  # as on the board, it follows brightness
put /sys/class/udc/ci_hdrc.1/state "not attached"
put /sys/devices/soc0/usbc_det/power/wakeup enabled
[ -d /sys/power ] && put /sys/power/state "freeze mem disk"

# --- simulated MCU on /dev/ttymxc1 ---
python3 "$here/mcu.py" --link /dev/ttymxc1 --state $sb/mcu >>$sb/mcu/mcu.log 2>&1 &
for _ in $(seq 50); do [ -e /dev/ttymxc1 ] && break; sleep 0.1; done
[ -e /dev/ttymxc1 ] || { echo "device sandbox: simulated MCU did not start" >&2; cat $sb/mcu/mcu.log >&2; exit 1; }

# --- run the command; the reboot/poweroff shims signal this process (PID 1 of the namespace) ---
export DEVICE_SANDBOX=$sb MSBUILDDISABLENODEREUSE=1 DOTNET_CLI_USE_MSBUILD_SERVER=0 UseSharedCompilation=false
trap 'echo "device sandbox: reboot - run ended" >&2; exit 190' USR1
trap 'echo "device sandbox: poweroff - run ended" >&2; exit 191' USR2
cd "$cwd"
{ exec 3<&0; } 2>/dev/null || exec 3</dev/null   # without a stdin (CI), the command reads none
"$@" <&3 3<&- &
set +e
wait $!
