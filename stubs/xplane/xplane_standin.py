#!/usr/bin/env python3
"""X-Plane stand-in: plays the part of X-Plane with the Simulation Instruments data-bus plugin.

This is NOT X-Plane. It is a small server for machines without the simulator, written from the
Studio side of the plugin's text protocol (005 Backends.cs, XPlanePluginBus) on TCP 4730:

  client -> plugin   SUB <id> <ftype> <dataref>          start delivering a dataref
                     UNSUB <id>                           stop
                     SET <dataref> <ftype> <off> <value>  write (hex for byte/string types)
                     CMD|BEGIN|END <command>              run an X-Plane command
                     WATCH <command>                      report each run as EVT <command> <serial>
                     NET 0|1, FMS <path>, FPB <path>, VSUB/VUNSUB
  plugin -> client   HELLO, VER, ROOT, NET 0|1, VAL <id> <kind> <value> (kind I F S B IA FA),
                     ERR unknown dataref <id> <name>, EVT <command> <serial>, VERR <id> <why>

It holds datarefs (from --datarefs FILE.json, --set NAME=VALUE, and whatever a client SETs), answers
each subscription with the current value and again on every change, takes sets and commands, and
reports a loaded aircraft on sim/aircraft/view/acf_ICAO, acf_descrip and acf_relative_path, so
Studio's live link, the DataRefs window and auto-launch by aircraft can run. It has no flight model
and no video: values change only when a client or the console sets them.

Studio dials the "simulatorComputer" setting in its settings.json (~/.config/CydeMex/settings.json
on Linux), 127.0.0.1:4730 when it is blank. For another port, --point-studio writes
"127.0.0.1:<port>" there.

Console (stdin), one command a line:
  set <dataref> <value>           value: number, comma list for arrays, anything else is text
  aircraft <icao> | <title> | <relative .acf path>     load another aircraft
  cmd <command>                   run a command as if X-Plane's user did
  list                            print the datarefs held

usage: xplane_standin.py [--port 4730] [--icao C172] [--title "Cessna 172 SP"]
                         [--acf "Aircraft/Laminar Research/Cessna 172 SP/Cessna_172SP.acf"]
                         [--root /path/to/X-Plane] [--datarefs values.json] [--set NAME=VALUE ...]
                         [--point-studio]
"""
import argparse
import json
import os
import socket
import socketserver
import sys
import threading

VERSION = "stand-in 1"
ACF_ICAO = "sim/aircraft/view/acf_ICAO"
ACF_DESCRIP = "sim/aircraft/view/acf_descrip"
ACF_PATH = "sim/aircraft/view/acf_relative_path"


class Sim:
    """The datarefs, the connected clients and their subscriptions."""

    def __init__(self):
        self.lock = threading.RLock()
        self.values = {}
        self.clients = set()
        self.serials = {}
        self.network = 0

    def set(self, name, value, source=None):
        with self.lock:
            self.values[name] = value
            for c in list(self.clients):
                c.deliver_changed(name)

    def set_at(self, name, offset, value):
        """A client SET: arrays take the values from offset on, scalars are replaced."""
        with self.lock:
            old = self.values.get(name)
            if isinstance(old, list):
                new = list(old)
                items = value if isinstance(value, list) else [value]
                need = offset + len(items)
                if len(new) < need:
                    new.extend([0] * (need - len(new)))
                for i, v in enumerate(items):
                    new[offset + i] = v
                value = new
            elif offset > 0 and not isinstance(value, str):
                items = value if isinstance(value, list) else [value]
                value = [0] * offset + items
            self.set(name, value)

    def command(self, name, phase="once"):
        with self.lock:
            serial = self.serials.get(name, 0) + 1
            self.serials[name] = serial
            print(f"command {phase}: {name} (#{serial})", flush=True)
            for c in list(self.clients):
                c.event(name, serial)

    def aircraft(self, icao, title, path):
        self.set(ACF_ICAO, icao)
        self.set(ACF_DESCRIP, title)
        self.set(ACF_PATH, path)
        print(f"aircraft loaded: {icao} | {title} | {path}", flush=True)


def parse_text_value(text):
    """A console or file value: a number, a comma list of numbers, or text."""
    t = text.strip()
    parts = [p.strip() for p in t.split(",")] if "," in t else None
    def num(s):
        try:
            return int(s)
        except ValueError:
            return float(s)
    try:
        if parts is not None:
            return [num(p) for p in parts if p]
        return num(t)
    except ValueError:
        return t


def kind_of(ftype):
    t = ftype.upper()
    base = t.split("[", 1)[0]
    return base, "[" in t


def encode(ftype, value):
    """The VAL kind and text for a value, shaped by the type the client subscribed with."""
    base, is_array = kind_of(ftype)
    if isinstance(value, str):
        if base in ("INT", "INTEGER", "FLOAT", "DOUBLE", "NUMBER") and not is_array:
            try:
                value = float(value)
            except ValueError:
                return "S", value
        else:
            return "S", value
    if isinstance(value, bytes):
        return "B", value.hex()
    if isinstance(value, list):
        if base == "BYTE":
            return "B", bytes(int(v) & 0xFF for v in value).hex()
        if base in ("INT", "INTEGER"):
            return "IA", ",".join(str(int(round(v))) for v in value)
        if base in ("FLOAT", "DOUBLE", "NUMBER"):
            return "FA", ",".join(repr(float(v)) for v in value)
        if all(isinstance(v, int) for v in value):
            return "IA", ",".join(str(v) for v in value)
        return "FA", ",".join(repr(float(v)) for v in value)
    if base in ("INT", "INTEGER"):
        return "I", str(int(round(value)))
    if is_array and base in ("FLOAT", "DOUBLE", "NUMBER"):
        return "FA", repr(float(value))
    if is_array and base in ("INT", "INTEGER"):
        return "IA", str(int(round(value)))
    if base in ("FLOAT", "DOUBLE", "NUMBER"):
        return "F", repr(float(value))
    return ("I", str(value)) if isinstance(value, int) else ("F", repr(float(value)))


def decode_set(ftype, text):
    """A SET value as the bus writes it (FormatValue): hex for byte/data/string types, comma lists for arrays."""
    base, is_array = kind_of(ftype)
    if base in ("BYTE", "DATA", "STRING"):
        try:
            raw = bytes.fromhex(text)
        except ValueError:
            return text
        return raw.split(b"\0", 1)[0].decode("utf-8", "replace")
    if "," in text or is_array:
        items = [p for p in text.split(",") if p.strip()]
        conv = int if base in ("INT", "INTEGER") else float
        try:
            return [conv(float(p)) if conv is int else float(p) for p in items]
        except ValueError:
            return text
    try:
        return int(float(text)) if base in ("INT", "INTEGER") else float(text)
    except ValueError:
        return text


class Client(socketserver.StreamRequestHandler):
    """One Studio connection."""

    def setup(self):
        super().setup()
        self.sim = self.server.sim
        self.subs = {}        # id -> (ftype, dataref)
        self.watches = set()
        self.wlock = threading.Lock()
        self.alive = True

    def send(self, line):
        if not self.alive:
            return
        try:
            with self.wlock:
                self.wfile.write((line + "\r\n").encode("utf-8"))
                self.wfile.flush()
        except OSError:
            self.alive = False

    def deliver(self, sid):
        ftype, name = self.subs[sid]
        if name not in self.sim.values:
            self.send(f"ERR unknown dataref {sid} {name}")
            return
        kind, text = encode(ftype, self.sim.values[name])
        self.send(f"VAL {sid} {kind} {text}")

    def deliver_changed(self, name):
        for sid, (_, n) in list(self.subs.items()):
            if n == name:
                self.deliver(sid)

    def event(self, name, serial):
        if name in self.watches:
            self.send(f"EVT {name} {serial}")

    def handle(self):
        peer = "%s:%s" % self.client_address[:2]
        print(f"client connected {peer}", flush=True)
        self.send(f"HELLO X-Plane stand-in")
        self.send(f"VER {VERSION}")
        if self.server.root:
            self.send(f"ROOT {self.server.root}")
        self.send(f"NET {self.sim.network}")
        with self.sim.lock:
            self.sim.clients.add(self)
        try:
            for raw in self.rfile:
                line = raw.decode("utf-8", "replace").strip("\r\n")
                if line:
                    with self.sim.lock:
                        self.command_line(line)
                if not self.alive:
                    break
        except OSError:
            pass
        finally:
            self.alive = False
            with self.sim.lock:
                self.sim.clients.discard(self)
            print(f"client gone {peer}", flush=True)

    def command_line(self, line):
        verb, _, rest = line.partition(" ")
        if verb == "SUB":
            p = rest.split(" ", 2)
            if len(p) == 3 and p[0].isdigit():
                sid = int(p[0])
                self.subs[sid] = (p[1], p[2].strip())
                self.deliver(sid)
        elif verb == "UNSUB":
            if rest.strip().isdigit():
                self.subs.pop(int(rest.strip()), None)
        elif verb == "SET":
            p = rest.split(" ", 3)
            if len(p) >= 3:
                name, ftype = p[0], p[1]
                try:
                    offset = int(p[2])
                except ValueError:
                    offset = 0
                if len(p) == 4:
                    self.sim.set_at(name, offset, decode_set(ftype, p[3]))
        elif verb in ("CMD", "BEGIN"):
            if rest.strip():
                self.sim.command(rest.strip(), "once" if verb == "CMD" else "begin")
        elif verb == "END":
            if rest.strip():
                print(f"command end: {rest.strip()}", flush=True)
        elif verb == "WATCH":
            if rest.strip():
                self.watches.add(rest.strip())
        elif verb == "NET":
            self.sim.network = 1 if rest.strip() == "1" else 0
            for c in list(self.sim.clients):
                c.send(f"NET {self.sim.network}")
        elif verb == "VSUB":
            vid = rest.split(" ", 1)[0]
            self.send(f"VERR {vid} no-video")
        elif verb == "VUNSUB":
            pass
        elif verb == "FMS":
            self.send(f"ERR fms {rest.strip()}: the stand-in has no flight management system")
        elif verb == "FPB":
            print(f"flight plan passed on: {rest.strip()}", flush=True)
        else:
            self.send(f"ERR unknown verb {verb}")


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def point_studio(port):
    """Write simulatorComputer = 127.0.0.1:<port> into Studio's settings.json, keeping the rest."""
    base = os.environ.get("XDG_CONFIG_HOME") or os.path.join(os.path.expanduser("~"), ".config")
    if sys.platform == "darwin":
        base = os.path.join(os.path.expanduser("~"), "Library", "Application Support")
    path = os.path.join(base, "CydeMex", "settings.json")
    data = {}
    if os.path.exists(path):
        try:
            with open(path, encoding="utf-8") as f:
                data = json.load(f)
        except (OSError, ValueError):
            data = {}
    data["simulatorComputer"] = f"127.0.0.1:{port}" if port != 4730 else "127.0.0.1"
    os.makedirs(os.path.dirname(path), exist_ok=True)
    tmp = path + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(data, f, indent=2)
        f.write("\n")
    os.replace(tmp, path)
    print(f"Studio's simulatorComputer set to {data['simulatorComputer']} in {path}", flush=True)


def console(sim):
    for raw in sys.stdin:
        line = raw.strip()
        if not line:
            continue
        verb, _, rest = line.partition(" ")
        if verb == "set":
            name, _, value = rest.partition(" ")
            if name:
                sim.set(name, parse_text_value(value))
        elif verb == "aircraft":
            parts = [p.strip() for p in rest.split("|")] + ["", "", ""]
            sim.aircraft(parts[0], parts[1], parts[2])
        elif verb == "cmd":
            if rest.strip():
                sim.command(rest.strip())
        elif verb == "list":
            with sim.lock:
                for k in sorted(sim.values):
                    print(f"{k} = {sim.values[k]!r}", flush=True)
        else:
            print("commands: set <dataref> <value> | aircraft <icao> | <title> | <path> | cmd <command> | list", flush=True)


def main():
    ap = argparse.ArgumentParser(description="X-Plane stand-in speaking the Simulation Instruments plugin protocol.")
    ap.add_argument("--port", type=int, default=4730)
    ap.add_argument("--bind", default="0.0.0.0")
    ap.add_argument("--icao", default="C172")
    ap.add_argument("--title", default="Cessna 172 SP")
    ap.add_argument("--acf", default="Aircraft/Laminar Research/Cessna 172 SP/Cessna_172SP.acf")
    ap.add_argument("--root", default="")
    ap.add_argument("--datarefs", help="JSON object of dataref name -> value")
    ap.add_argument("--set", action="append", default=[], metavar="NAME=VALUE")
    ap.add_argument("--point-studio", action="store_true")
    a = ap.parse_args()

    sim = Sim()
    if a.datarefs:
        with open(a.datarefs, encoding="utf-8") as f:
            for k, v in json.load(f).items():
                sim.values[k] = v
    for item in a.set:
        name, _, value = item.partition("=")
        sim.values[name.strip()] = parse_text_value(value)
    sim.aircraft(a.icao, a.title, a.acf)
    if a.point_studio:
        point_studio(a.port)

    srv = Server((a.bind, a.port), Client)
    srv.sim = sim
    srv.root = a.root
    print(f"X-Plane stand-in listening on {a.bind}:{a.port}", flush=True)
    threading.Thread(target=console, args=(sim,), daemon=True).start()
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
