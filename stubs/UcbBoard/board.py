#!/usr/bin/env python3
"""Stand-in for the vending machine's control board (UCB) on the serial port.

Reads request frames (STX ... CR LF) from standard input and writes each reply frame to standard
output, in the frames the command classes of 001_DeviceServiceDevices parse, computed from a small
state: selections with prices, credit, door, disabled selections and pending events.
"""
import sys, time

STX, ETX, CRLF = "\x02", "\x03", "\r\n"
READY, VEND_WAIT, SELECTION_OK, NOT_AVAILABLE, INSUFFICIENT = 1, 3, 4, 7, 8

state = {
    "prices": {str(n): 100 + 25 * n for n in range(1, 11)},   # selection -> cents
    "discounts": {"3": 10},                                     # selection -> cents off
    "disabled": {"10"},
    "credit": 500,                                              # cents
    "cash": 250, "cashless": 1000,
    "door": 0,
    "events": [(1, "0")],                                       # (event id, parameter)
    "settings": {},
}


def frame(word, payload, header=0):
    """STX, the reply word padded so the header (STX to ':') is `header` bytes, ':' and payload."""
    head = STX + word
    if header:
        head = head.ljust(header - 1)
    return head + ":" + payload + CRLF


def status_field(code):
    return f"{state['door']}{code}"


def sell(selection, price=None):
    yield frame("status", f"{status_field(VEND_WAIT)};{state['credit']}")
    if selection not in state["prices"] or selection in state["disabled"]:
        state["events"].append((35, selection))
        yield frame("status", f"{status_field(NOT_AVAILABLE)};{state['credit']}")
        return
    cost = int(price) if price is not None else state["prices"][selection] - state["discounts"].get(selection, 0)
    if cost > state["credit"]:
        yield frame("status", f"{status_field(INSUFFICIENT)};{state['credit']}")
        return
    state["credit"] -= cost
    state["events"].append((18, str(cost)))
    yield frame("status", f"{status_field(SELECTION_OK)};{state['credit']};S{READY}")


def answer(request):
    cmd, _, rest = request.partition(";")
    if request == "status?":
        return [frame("status", f"{status_field(READY)};{state['credit']};F72;H0;S0;R{READY};E{1 if state['events'] else 0}")]
    if request.startswith("price?"):
        sel = request[6:]
        code = READY if sel in state["prices"] and sel not in state["disabled"] else NOT_AVAILABLE
        price = state["prices"].get(sel, 0)
        return [frame("price", f"{price};{price - state['discounts'].get(sel, 0)};{status_field(code)};{state['credit']}")]
    if cmd == "sell":
        return list(sell(*rest.split(";")))
    if request == "events?":
        events = ";".join(f"{i:02d}:{p}" for i, p in state["events"])
        state["events"] = []
        return [frame("events", events)]
    if request == "Funds?":
        return [frame("credit", f"{state['cash']};{state['cashless']}")]
    if request == "REV?":
        return [frame("REV", "VE-UCB-2.13")]
    if request == "slaves?":
        return [frame("slaves", "100")]
    if request == "slave?":
        return [frame("slave inventory", "1;" + ";".join(sorted(state["prices"], key=int)), 32)]
    if request == "sels?":
        return [frame("sels", ";".join(sorted(state["prices"], key=int)))]
    if request == "disabled?":
        return [frame("disabled", ";".join(sorted(state["disabled"])))]
    if request == "discount?":
        return [frame("discount", ";".join(f"{s};{d}" for s, d in state["discounts"].items()))]
    if request == "read?":
        return ["".join(STX + line + CRLF for line in (f"credit:{state['credit']}", f"cash:{state['cash']}", f"cashless:{state['cashless']}")) + ETX]
    if request == "read?sel.":
        return ["".join(STX + f"{s}:{p}" + CRLF for s, p in sorted(state["prices"].items(), key=lambda i: int(i[0]))) + ETX]
    if request == "DEX?":
        return [STX + "DXS*UCB*VA*V0/6*1" + CRLF + f"VA1*{state['cash'] + state['cashless']}*0" + CRLF + "DXE*1*1" + CRLF + ETX]
    if cmd == "key":
        return [frame("buttons", rest)]
    if cmd in ("LED", "MAXCREDIT"):
        return [STX + CRLF]
    if request == "escrow":
        state["credit"] = 0
        return [STX + CRLF]
    if rest:
        state["settings"][cmd] = rest
        return [frame("option", rest)]
    return []


def main():
    data = b""
    stdin = sys.stdin.buffer.raw
    while True:
        byte = stdin.read(1)
        if not byte:
            return
        data += byte
        if data.endswith(b"\r\n"):
            request = data.decode("ascii", "replace").strip("\x02\r\n")
            data = b""
            for i, reply in enumerate(answer(request)):
                if i:
                    time.sleep(0.3)  # progress replies reach the port one at a time
                sys.stdout.buffer.write(reply.encode("ascii"))
                sys.stdout.buffer.flush()


if __name__ == "__main__":
    main()
