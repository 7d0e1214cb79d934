#!/bin/sh
# STAND-IN of the device's machine commands (installed by sandbox.sh under each command's name inside the device
# sandbox only). Logs every call to $DEVICE_SANDBOX/shims.log and answers as the device's tools do, with its state in
# $DEVICE_SANDBOX/state: services (svc.<name>: active/inactive, default active), time zone, NTP, Bluetooth power,
# Bluetooth devices in range ($DEVICE_SANDBOX/state/bt.devices, lines "<MAC> <Name>", none by default) and their
# flags, GPIO lines (gpio.<chip>.<line>, default 1 = inactive). reboot/poweroff end the sandboxed run.
sb=${DEVICE_SANDBOX:-$(cat /etc/device-sandbox 2>/dev/null)}
st=$sb/state
cmd=$(basename "$0")
echo "$(date '+%F %T') $cmd $*" >> "$sb/shims.log"
get() { cat "$st/$1" 2>/dev/null || echo "$2"; }
set_() { echo "$2" > "$st/$1"; }
btflag() { grep -qx "$1" "$st/bt.$2" 2>/dev/null; }
btname() { awk -v m="$1" '$1==m {sub(/^[^ ]+ /,""); print; exit}' "$st/bt.devices" 2>/dev/null; }
yn() { if btflag "$1" "$2"; then echo yes; else echo no; fi; }

case $cmd in
reboot) kill -USR1 1; sleep 5 ;;
poweroff) kill -USR2 1; sleep 5 ;;
modprobe|hwclock|aplay) ;;
systemctl)
  case $1 in
  start|restart) set_ "svc.$2" active ;;
  stop) set_ "svc.$2" inactive ;;
  is-active) s=$(get "svc.$2" active); echo "$s"; [ "$s" = active ] ;;
  esac ;;
hostapd_cli)
  if [ "$(get svc.hostapd active)" != active ]; then echo "Failed to connect to hostapd - wpa_ctrl_open: No such file or directory"; exit 255; fi
  case $1 in
  status) echo "state=ENABLED"; echo "phy=phy0"; echo "freq=2412"; echo "channel=1"
          echo "ssid[0]=$(sed -n 's/^ssid=//p' /etc/hostapd.conf 2>/dev/null)"; echo "num_sta[0]=0" ;;
  *) echo OK ;;
  esac ;;
connmanctl)
  t=$2; s=$(get "connman.$t" enabled)
  case $1 in
  enable) if [ "$s" = enabled ]; then echo "Error $t: Already enabled"; else set_ "connman.$t" enabled; echo "Enabled $t"; fi ;;
  disable) if [ "$s" = disabled ]; then echo "Error $t: Already disabled"; else set_ "connman.$t" disabled; echo "Disabled $t"; fi ;;
  esac ;;
bluetoothctl)
  m=$2
  case $1 in
  devices) while read -r mac name; do [ -n "$mac" ] && echo "Device $mac $name"; done < "$st/bt.devices" 2>/dev/null ;;
  paired-devices) while read -r mac name; do btflag "$mac" paired && echo "Device $mac $name"; done < "$st/bt.devices" 2>/dev/null ;;
  info) n=$(btname "$m"); [ -n "$n" ] || { echo "Device $m not available"; exit 1; }
        echo "Device $m (public)"; echo "	Name: $n"; echo "	Alias: $n"; echo "	Paired: $(yn "$m" paired)"
        echo "	Trusted: $(yn "$m" trusted)"; echo "	Connected: $(yn "$m" connected)" ;;
  pair) [ -n "$(btname "$m")" ] || { echo "Device $m not available"; exit 1; }
        echo "Attempting to pair with $m"; echo "$m" >> "$st/bt.paired"; echo "Pairing successful" ;;
  trust) [ -n "$(btname "$m")" ] || { echo "Device $m not available"; exit 1; }
         echo "$m" >> "$st/bt.trusted"; echo "Changing $m trust succeeded" ;;
  connect) btflag "$m" paired || { echo "Attempting to connect to $m"; echo "Failed to connect: org.bluez.Error.Failed"; exit 1; }
           echo "Attempting to connect to $m"; echo "$m" >> "$st/bt.connected"; echo "Connection successful" ;;
  disconnect) : > "$st/bt.connected"; echo "Successful disconnected" ;;
  remove) [ -n "$(btname "$m")" ] || { echo "Device $m not available"; exit 1; }
          for f in paired trusted connected; do grep -vx "$m" "$st/bt.$f" > "$st/bt.tmp" 2>/dev/null; mv "$st/bt.tmp" "$st/bt.$f"; done
          echo "Device has been removed" ;;
  "") # interactive: commands on stdin (scan on / scan off / quit)
      while read -r a b; do
        case "$a $b" in
        "scan on") echo "Discovery started"
                   while read -r mac name; do [ -n "$mac" ] && echo "[NEW] Device $mac $name"; done < "$st/bt.devices" 2>/dev/null ;;
        "scan off") echo "Discovery stopped" ;;
        quit*|exit*) break ;;
        esac
      done ;;
  esac ;;
timedatectl)
  tz=$(get timezone Europe/Vienna); ntp=$(get ntp inactive)
  case $1 in
  "") echo "               Local time: $(TZ=$tz date)"; echo "           Universal time: $(date -u)"
      echo "                Time zone: $tz"; echo "System clock synchronized: no"; echo "              NTP service: $ntp"
      echo "          RTC in local TZ: no" ;;
  show) echo "$tz"; echo no; echo yes; echo no; echo no ;;
  show-timesync) echo "SystemNTPServers="; echo "ServerName="; echo "ServerAddress=" ;;
  set-timezone) [ -e "/usr/share/zoneinfo/$2" ] || [ ! -d /usr/share/zoneinfo ] || { echo "Failed to set time zone: Invalid or not installed time zone '$2'" >&2; exit 1; }
                set_ timezone "$2" ;;
  set-ntp) if [ "$2" = true ]; then set_ ntp active; else set_ ntp inactive; fi ;;
  list-timezones)
      if [ -d /usr/share/zoneinfo ]; then
        (cd /usr/share/zoneinfo && find Africa America Antarctica Asia Atlantic Australia Europe Indian Pacific -type f 2>/dev/null; echo UTC) | sort
      else printf '%s\n' Europe/Berlin Europe/Vienna Europe/Zurich UTC; fi ;;
  esac ;;
rauc)
  [ "$1" = install ] || exit 0
  [ -f "$2" ] || { echo "  0% Installing"; echo "100% Installing failed."; echo "LastError: Failed to open bundle: $2 not found"; exit 1; }
  for p in "  0% Installing" "  0% Determining slot states" " 20% Checking bundle" " 40% Loading manifest file" \
           " 60% Copying image to rootfs.1" " 99% Marking slot rootfs.1 as active" "100% Installing done."; do echo "$p"; sleep 0.2; done
  echo "Installing \`$2\` succeeded" ;;
gpioget) get "gpio.$1.$2" 1 ;;
sendmail)
  mkdir -p "$sb/mail"; f=$sb/mail/$(date +%s%N).eml
  { echo "X-Sendmail-Args: $*"; cat; } > "$f" ;;
esac
