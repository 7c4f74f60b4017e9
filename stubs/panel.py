#!/usr/bin/env python3
"""Stand-in for the fire alarm panel (BMA): plays the ESPA 4.4.4 master on the panel's end of the
socat pty pair and prints every answer byte the service sends back.

  panel.py [--tty PATH] [--bad-bcc] [--no-poll] TEXT [CALLTYPE]

Select `1 ENQ 2 ENQ`, one frame `SOH "1" STX` with the blocks 1 (address), 2 (TEXT), 3 (beep),
4 (CALLTYPE, default 1), 5 (count) and 6 (priority), ETX and BCC (XOR of every byte after SOH up
to and including ETX; --bad-bcc sends it wrong), then EOT; then a poll `2 ENQ`."""
import argparse, os, select, time

SOH, STX, ETX, EOT, ENQ, ACK, NAK, RS, US = 1, 2, 3, 4, 5, 6, 0x15, 0x1E, 0x1F
NAMES = {ACK: "ACK", NAK: "NAK", EOT: "EOT", US: "US", ENQ: "ENQ"}


def frame(text, call_type, bad_bcc):
    blocks = [("1", "1"), ("2", text), ("3", "1"), ("4", call_type), ("5", "1"), ("6", "1")]
    body = bytes([STX]) + bytes([RS]).join(k.encode() + bytes([US]) + v.encode("latin-1") for k, v in blocks)
    body += bytes([ETX])
    bcc = 0
    for b in b"1" + body:
        bcc ^= b
    return bytes([SOH]) + b"1" + body + bytes([bcc ^ 0xFF if bad_bcc else bcc])


def exchange(fd, label, data, wait=1.5):
    os.write(fd, data)
    answer = b""
    end = time.time() + wait
    while time.time() < end:
        ready, _, _ = select.select([fd], [], [], max(0, end - time.time()))
        if ready:
            answer += os.read(fd, 64)
            end = min(end, time.time() + 0.3)
    print(label + ": " + (" ".join(NAMES.get(b, "0x%02X" % b) for b in answer) or "(nothing)"), flush=True)
    return answer


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--tty", default=os.path.join(os.environ.get("ESPA_STATE", "/tmp/espa"), "panel.tty"))
    p.add_argument("--bad-bcc", action="store_true")
    p.add_argument("--no-poll", action="store_true")
    p.add_argument("text")
    p.add_argument("calltype", nargs="?", default="1")
    a = p.parse_args()
    fd = os.open(a.tty, os.O_RDWR | os.O_NOCTTY)
    exchange(fd, "select", b"1" + bytes([ENQ]) + b"2" + bytes([ENQ]))
    exchange(fd, "frame", frame(a.text, a.calltype, a.bad_bcc))
    exchange(fd, "end", bytes([EOT]), 0.3)
    if not a.no_poll:
        exchange(fd, "poll", b"2" + bytes([ENQ]))
    os.close(fd)


if __name__ == "__main__":
    main()
