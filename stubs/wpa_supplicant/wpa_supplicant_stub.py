#!/usr/bin/python3
"""STAND-IN of wpa_supplicant, the Wi-Fi client daemon of the device (this is not wpa_supplicant).

For runs and tests on a machine without Wi-Fi hardware: it owns fi.w1.wpa_supplicant1 on the bus
named by DBUS_SYSTEM_BUS_ADDRESS and answers the D-Bus calls and properties that 004's CbWifi uses.
The access points it "sees" are the arguments SSID:SIGNAL_DBM:PASSPHRASE (empty passphrase = open
network); a network connects when its passphrase matches. SaveConfig writes, and CreateInterface
reads, the network blocks of the ConfigFile, as wpa_supplicant does.

Usage: wpa_supplicant_stub.py [SSID:SIGNAL:PASSPHRASE ...]
"""
import re
import sys

import dbus
import dbus.mainloop.glib
import dbus.service
from gi.repository import GLib

SERVICE = "fi.w1.wpa_supplicant1"
ROOT = "/fi/w1/wpa_supplicant1"
IFACE = SERVICE + ".Interface"
NO_PATH = dbus.ObjectPath("/")
DEFAULT_APS = ["Feuerwache:-45:florian112", "Geraetehaus-Gast:-67:", "Nachbar-WLAN:-84:nachbar99"]


class WpaError(dbus.exceptions.DBusException):
    def __init__(self, name, message):
        super().__init__(message, name=SERVICE + "." + name)


class PropertyObject(dbus.service.Object):
    """org.freedesktop.DBus.Properties over the dict that props() returns."""

    def props(self):
        return {}

    @dbus.service.method(dbus.PROPERTIES_IFACE, in_signature="ss", out_signature="v")
    def Get(self, interface, name):
        props = self.props()
        if name not in props:
            raise dbus.exceptions.DBusException("no property " + name, name="org.freedesktop.DBus.Error.InvalidArgs")
        return props[name]

    @dbus.service.method(dbus.PROPERTIES_IFACE, in_signature="s", out_signature="a{sv}")
    def GetAll(self, interface):
        return self.props()


class Bss(PropertyObject):
    def __init__(self, bus, path, ssid, signal, passphrase, index):
        super().__init__(bus, path)
        self.path, self.ssid, self.signal, self.passphrase = dbus.ObjectPath(path), ssid, signal, passphrase
        self.bssid = bytes([0x02, 0, 0, 0, 0, index])

    def props(self):
        return {
            "SSID": dbus.ByteArray(self.ssid.encode()),
            "BSSID": dbus.ByteArray(self.bssid),
            "Signal": dbus.Int16(self.signal),
            "Frequency": dbus.UInt16(2412),
            "Privacy": dbus.Boolean(self.passphrase != ""),
            "Mode": dbus.String("infrastructure"),
        }


class Network(PropertyObject):
    def __init__(self, bus, path, settings):
        super().__init__(bus, path)
        self.path, self.settings = dbus.ObjectPath(path), settings

    def ssid(self):
        return self.settings.get("ssid", "").strip('"')

    def props(self):
        return {"Properties": dbus.Dictionary(self.settings, signature="sv"), "Enabled": dbus.Boolean(True)}


class Interface(PropertyObject):
    def __init__(self, bus, path, ifname, config_file, aps):
        super().__init__(bus, path)
        self.bus, self.path, self.ifname, self.config_file, self.aps = bus, dbus.ObjectPath(path), ifname, config_file, aps
        self.state = "disconnected"
        self.bsss, self.networks = [], []
        self.current_bss = self.current_network = None
        self.counter = 0
        for settings in read_config(config_file):
            self.add_network(settings)

    def props(self):
        return {
            "State": dbus.String(self.state),
            "Ifname": dbus.String(self.ifname),
            "Scanning": dbus.Boolean(False),
            "BSSs": dbus.Array([b.path for b in self.bsss], signature="o"),
            "Networks": dbus.Array([n.path for n in self.networks], signature="o"),
            "CurrentBSS": self.current_bss.path if self.current_bss else NO_PATH,
            "CurrentNetwork": self.current_network.path if self.current_network else NO_PATH,
        }

    def add_network(self, settings):
        self.counter += 1
        network = Network(self.bus, "%s/Networks/%d" % (self.path, self.counter), settings)
        self.networks.append(network)
        return network

    def find_network(self, path):
        network = next((n for n in self.networks if n.path == path), None)
        if network is None:
            raise WpaError("NetworkUnknown", "no network " + path)
        return network

    def remove_network(self, network):
        if network is self.current_network:
            self.Disconnect()
        network.remove_from_connection()
        self.networks.remove(network)

    def remove_all(self):
        for network in list(self.networks):
            self.remove_network(network)
        for bss in self.bsss:
            bss.remove_from_connection()

    @dbus.service.method(IFACE, in_signature="a{sv}")
    def Scan(self, args):
        if not self.bsss:
            for i, (ssid, signal, passphrase) in enumerate(self.aps):
                self.bsss.append(Bss(self.bus, "%s/BSSs/%d" % (self.path, i), ssid, signal, passphrase, i))

    @dbus.service.method(IFACE, in_signature="a{sv}", out_signature="o")
    def AddNetwork(self, args):
        if "ssid" not in args:
            raise WpaError("InvalidArgs", "ssid missing")
        psk = str(args.get("psk", ""))
        if "psk" in args and not 8 <= len(psk) <= 63:
            raise WpaError("InvalidArgs", "invalid psk")
        # string values come back quoted, as wpa_supplicant shows them
        settings = {str(k): dbus.String('"%s"' % v if k in ("ssid", "psk") else str(v)) for k, v in args.items()}
        return self.add_network(settings).path

    @dbus.service.method(IFACE, in_signature="o")
    def RemoveNetwork(self, path):
        self.remove_network(self.find_network(path))

    @dbus.service.method(IFACE, in_signature="")
    def RemoveAllNetworks(self):
        for network in list(self.networks):
            self.remove_network(network)

    @dbus.service.method(IFACE, in_signature="o")
    def SelectNetwork(self, path):
        network = self.find_network(path)
        psk = network.settings.get("psk", "").strip('"')
        bss = next((b for b in self.bsss if b.ssid == network.ssid()), None)
        if bss is not None and bss.passphrase == psk:
            self.state, self.current_bss, self.current_network = "completed", bss, network
        else:
            self.state, self.current_bss, self.current_network = "disconnected", None, None

    @dbus.service.method(IFACE, in_signature="")
    def Disconnect(self):
        if self.state != "completed":
            raise WpaError("NotConnected", "This interface is not connected")
        self.state, self.current_bss, self.current_network = "disconnected", None, None

    @dbus.service.method(IFACE, in_signature="")
    def SaveConfig(self):
        if not self.config_file:
            raise WpaError("UnknownError", "Not allowed to update configuration")
        with open(self.config_file, "w") as f:
            f.write("update_config=1\n")
            for network in self.networks:
                f.write("network={\n" + "".join("\t%s=%s\n" % kv for kv in network.settings.items()) + "}\n")


def read_config(config_file):
    try:
        with open(config_file) as f:
            text = f.read()
    except (OSError, TypeError):
        return []
    return [dict(re.findall(r"^\s*(\w+)=(.*)$", block, re.M)) for block in re.findall(r"network=\{(.*?)\}", text, re.S)]


class WpaSupplicant(PropertyObject):
    def __init__(self, bus, aps):
        super().__init__(bus, ROOT)
        self.bus, self.aps, self.interfaces, self.counter = bus, aps, {}, 0

    def props(self):
        return {"Interfaces": dbus.Array([i.path for i in self.interfaces.values()], signature="o")}

    @dbus.service.method(SERVICE, in_signature="a{sv}", out_signature="o")
    def CreateInterface(self, args):
        ifname = str(args.get("Ifname", ""))
        if ifname in self.interfaces:
            raise WpaError("InterfaceExists", "wpa_supplicant already controls this interface")
        self.counter += 1
        config_file = str(args["ConfigFile"]) if "ConfigFile" in args else None
        interface = Interface(self.bus, "%s/Interfaces/%d" % (ROOT, self.counter), ifname, config_file, self.aps)
        self.interfaces[ifname] = interface
        return interface.path

    @dbus.service.method(SERVICE, in_signature="o")
    def RemoveInterface(self, path):
        interface = next((i for i in self.interfaces.values() if i.path == path), None)
        if interface is None:
            raise WpaError("InterfaceUnknown", "wpa_supplicant knows nothing about this interface")
        interface.remove_all()
        interface.remove_from_connection()
        del self.interfaces[interface.ifname]

    @dbus.service.method(SERVICE, in_signature="s", out_signature="o")
    def GetInterface(self, ifname):
        if ifname not in self.interfaces:
            raise WpaError("InterfaceUnknown", "wpa_supplicant knows nothing about this interface")
        return self.interfaces[ifname].path


def main():
    aps = []
    for arg in sys.argv[1:] or DEFAULT_APS:
        ssid, signal, passphrase = arg.split(":", 2)
        aps.append((ssid, int(signal), passphrase))
    dbus.mainloop.glib.DBusGMainLoop(set_as_default=True)
    bus = dbus.SystemBus()
    WpaSupplicant(bus, aps)
    name = dbus.service.BusName(SERVICE, bus)
    print("wpa_supplicant stand-in ready", flush=True)
    GLib.MainLoop().run()


if __name__ == "__main__":
    main()
