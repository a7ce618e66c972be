#!/usr/bin/env python3
"""Stand-in for a Studio (VELTEVIK firmware) controller board on a serial port.

This is NOT firmware and talks to no hardware. It opens a pseudo-terminal and answers on it the
line protocol Studio's HardwareBus and VeltevikProtocol speak to a USB controller, so the hardware
side of Studio can be run on a machine with no board plugged in. Point Studio at it with the port
setting the code already reads:

    python3 stubs/board/veltevik_board.py            # prints the pty path it opened
    VELTEVIK_HW_PORT=/dev/pts/N  <run Studio>

What it answers (the host's side of the protocol, as HardwareBus writes it):
    WHO                  -> HELLO <name> <version>, then the pin table as PINS BEGIN / PINS ... / PINS END
    PING                 -> PONG
    QUERY [gpio]         -> the current state of each input (BTN/SW/ADC <gpio> <value>)
    BOARD <name>         -> takes the name and says HELLO again under it
    CHANNEL <X>          -> takes the channel, answers ID <prefix> <X>
    CFG CLEAR|<row>|END  -> keeps the pin table (BTN g, SW g, DIAL a b); END reports it as PINS lines
    WIFI, HOST, BAUD     -> kept and shown
    LED/OUT/PWM/DAC/STEP/SPEED <gpio> <value>, STEP/CHR/BA <id> ..., MSG ..., IN <gpio>, ENC <a> <b> -> kept and shown
    anything else        -> ERR unknown <verb>

Inputs are driven from this program's own standard input, one command a line:
    press G | release G        BTN G 1 / BTN G 0
    switch G 0|1               SW G value
    turn G N                   DIAL G N   (N detents, negative turns the other way)
    adc G V                    ADC G V
    key ID ROW COL 0|1         BA ID ROW COL value   (a button-array contact)
    msg NAME CLIENT TYPE TEXT  MSG NAME CLIENT TYPE TEXT
    send LINE                  any raw line
    state                      prints what the board holds
"""

import argparse
import os
import select
import sys
import tty


def escape(text):
    return text.replace("%", "%25").replace("\r", "%0D").replace("\n", "%0A")


class Board:
    def __init__(self, fd, name, version, channel):
        self.fd = fd
        self.name = name
        self.version = version
        self.channel = channel
        self.cfg = []            # rows as the firmware keeps them: "BTN 4", "DIAL 5 6"
        self.pending_cfg = None  # rows between CFG CLEAR and CFG END
        self.inputs = {}         # (verb, gpio) -> value, for QUERY
        self.outputs = {}        # (verb, pin) -> value
        self.declared = {}       # "STEP 3" / "CHR 2 TXT 0 1" / "BA 1" -> the last line
        self.settings = {}       # WIFI, HOST, BAUD
        self.buffer = b""

    # ---- to the host -------------------------------------------------------------------------
    def send(self, line):
        try:
            os.write(self.fd, (line + "\n").encode("utf-8"))
        except OSError as e:
            print(f"[board] write failed: {e}", file=sys.stderr)
            return
        print(f"[board] -> {line}", flush=True)

    def hello(self):
        self.send(f"HELLO {self.name} {self.version}")

    def pins(self):
        self.send("PINS BEGIN")
        for row in self.cfg:
            self.send("PINS " + row)
        self.send("PINS END")

    # ---- from the host -----------------------------------------------------------------------
    def feed(self, data):
        self.buffer += data
        while b"\n" in self.buffer:
            raw, self.buffer = self.buffer.split(b"\n", 1)
            line = raw.decode("utf-8", "replace").strip("\r \0")
            if line:
                print(f"[board] <- {line}", flush=True)
                self.handle(line)
        if len(self.buffer) > 512:
            self.buffer = b""

    def handle(self, line):
        parts = line.split(" ")
        verb = parts[0].upper()
        args = parts[1:]
        if verb == "WHO":
            self.hello()
            self.pins()
        elif verb == "PING":
            self.send("PONG")
        elif verb == "QUERY":
            want = args[0] if args else None
            for (kind, gpio), value in sorted(self.inputs.items()):
                if want is None or want == gpio:
                    self.send(f"{kind} {gpio} {value}")
        elif verb == "BOARD" and args:
            self.name = args[0]
            self.hello()
        elif verb == "CHANNEL" and args:
            self.channel = args[0].upper()
            self.send(("ID " + self.name.upper() + " " + self.channel).rstrip())
        elif verb == "CFG":
            self.config(args)
        elif verb in ("WIFI", "HOST", "BAUD"):
            self.settings[verb] = " ".join(args)
        elif verb in ("LED", "OUT", "PWM", "DAC", "SPEED") and len(args) >= 2:
            self.outputs[(verb, args[0])] = args[1]
        elif verb in ("STEP", "CHR", "BA") and args:
            if len(args) >= 2 and args[1].upper() == "ADD":
                key = f"{verb} {args[0]}"
            elif verb == "CHR" and len(args) >= 2 and args[1].upper() == "TXT":
                key = " ".join([verb] + args[:4])
            elif len(args) == 2 and verb == "STEP":
                self.outputs[(verb, args[0])] = args[1]   # Write("stepper", pin, value)
                return
            else:
                key = " ".join([verb] + args[:2])
            self.declared[key] = line
        elif verb == "MSG":
            self.declared["MSG " + (args[0] if args else "")] = line
        elif verb in ("IN", "ENC") and args:
            self.declared[line] = line   # a fixed device's input pins
        else:
            self.send(f"ERR unknown {verb}")

    def config(self, args):
        head = args[0].upper() if args else ""
        if head == "CLEAR":
            self.pending_cfg = []
        elif head == "END":
            if self.pending_cfg is not None:
                self.cfg = self.pending_cfg
                self.pending_cfg = None
            self.inputs = {k: v for k, v in self.inputs.items() if self.has_input(k[1])}
            for row in self.cfg:
                kind, gpios = row.split(" ")[0], row.split(" ")[1:]
                if kind in ("BTN", "SW"):
                    self.inputs.setdefault((kind, gpios[0]), 0)
            self.pins()
        else:
            row = " ".join(a.upper() if i == 0 else a for i, a in enumerate(args))
            kind = row.split(" ")[0]
            gpios = row.split(" ")[1:]
            ok = (kind in ("BTN", "SW") and len(gpios) == 1) or (kind == "DIAL" and len(gpios) in (2, 3))
            if not ok or not all(g.isdigit() and int(g) <= 48 for g in gpios):
                self.send("ERR cfg " + row)
                return
            if self.pending_cfg is None:
                self.pending_cfg = list(self.cfg)
            self.pending_cfg.append(row)

    def has_input(self, gpio):
        return any(gpio in row.split(" ")[1:] for row in self.cfg)

    # ---- from the operator -------------------------------------------------------------------
    def operator(self, line):
        p = line.split()
        if not p:
            return
        cmd = p[0].lower()
        try:
            if cmd in ("press", "release") and len(p) == 2:
                value = 1 if cmd == "press" else 0
                self.inputs[("BTN", p[1])] = value
                self.send(f"BTN {p[1]} {value}")
            elif cmd == "switch" and len(p) == 3:
                self.inputs[("SW", p[1])] = int(p[2])
                self.send(f"SW {p[1]} {int(p[2])}")
            elif cmd == "turn" and len(p) == 3:
                self.send(f"DIAL {p[1]} {int(p[2])}")
            elif cmd == "adc" and len(p) == 3:
                self.inputs[("ADC", p[1])] = float(p[2])
                self.send(f"ADC {p[1]} {float(p[2])}")
            elif cmd == "key" and len(p) == 5:
                self.send(f"BA {int(p[1])} {int(p[2])} {int(p[3])} {int(p[4])}")
            elif cmd == "msg" and len(p) >= 4:
                self.send(f"MSG {p[1]} {int(p[2])} {p[3]} {escape(' '.join(p[4:]))}")
            elif cmd == "send" and len(p) >= 2:
                self.send(line.strip()[5:])
            elif cmd == "state":
                print(f"name {self.name}  channel {self.channel or '-'}  version {self.version}")
                print("cfg:", self.cfg)
                print("inputs:", self.inputs)
                print("outputs:", self.outputs)
                print("declared:", list(self.declared.values()))
                print("settings:", self.settings, flush=True)
            else:
                print("commands: press G | release G | switch G V | turn G N | adc G V | "
                      "key ID ROW COL V | msg NAME CLIENT TYPE TEXT | send LINE | state", flush=True)
        except ValueError:
            print("a number was expected: " + line.strip(), flush=True)


def main():
    ap = argparse.ArgumentParser(description="Stand-in for a Studio controller board on a pty.")
    ap.add_argument("--name", default="ESP32", help="the name the board gives in HELLO (default ESP32)")
    ap.add_argument("--version", default="veltevik-stub-0.1", help="the firmware token in HELLO")
    ap.add_argument("--channel", default="", help="channel letter for a packed board")
    opts = ap.parse_args()

    master, slave = os.openpty()
    tty.setraw(slave)
    path = os.ttyname(slave)
    print(path, flush=True)
    print(f"[board] {opts.name} on {path}; run Studio with VELTEVIK_HW_PORT={path}", file=sys.stderr, flush=True)

    board = Board(master, opts.name.upper(), opts.version, opts.channel.upper())
    # A board announces itself when it starts; the host reads it once it opens the port.
    board.hello()

    watch = [master, sys.stdin]
    while True:
        ready, _, _ = select.select(watch, [], [])
        if master in ready:
            try:
                data = os.read(master, 1024)
            except OSError:
                data = b""
            if data:
                board.feed(data)
        if sys.stdin in ready:
            line = sys.stdin.readline()
            if line == "":
                watch = [master]   # no more operator input; keep answering the host
            else:
                board.operator(line)


if __name__ == "__main__":
    try:
        main()
    except KeyboardInterrupt:
        pass
