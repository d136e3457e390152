# Stand-in for the robot's board, which is a device: serves the firmware version query and an
# ATmega328P's STK500v1 bootloader on a pseudo-terminal linked at PATH.
# Usage: python3 stubs/board.py PATH VERSION (an empty VERSION leaves the query unanswered)
import os, sys, tty

QUERY = b"X.N.0.0.0.0.0.0."
SIGNATURE = b"\x1e\x95\x0f"
LENGTHS = {0x41: 1, 0x42: 20, 0x55: 2, 0x56: 4, 0x74: 3}

path, version = sys.argv[1], sys.argv[2]
master, slave = os.openpty()
tty.setraw(slave)
if os.path.lexists(path):
    os.remove(path)
os.symlink(os.ttyname(slave), path)
print("Board " + version + " on " + path, flush=True)

flash = bytearray(b"\xff" * 32768)
address = 0
buffer = b""
while True:
    buffer += os.read(master, 4096)
    while buffer:
        command = buffer[0]
        if command == QUERY[0]:
            if len(buffer) < len(QUERY):
                break
            if buffer.startswith(QUERY) and version:
                os.write(master, b"N" + version.encode() + b".0.0.0.0.0.0.")
            buffer = buffer[len(QUERY):]
            continue
        if command == 0x45:
            size = 1 + buffer[1] if len(buffer) > 1 else None
        elif command == 0x64:
            size = 4 + (buffer[1] << 8 | buffer[2]) if len(buffer) > 2 else None
        else:
            size = 1 + LENGTHS.get(command, 0)
        if size is None or len(buffer) <= size:
            break
        if buffer[size] != 0x20:
            os.write(master, b"\x15")
            buffer = buffer[1:]
            continue
        data, buffer = buffer[1:size], buffer[size + 1:]
        reply = b""
        if command == 0x41:
            reply = bytes([{0x80: 2, 0x81: 4, 0x82: 4}.get(data[0], 0)])
        elif command == 0x55:
            address = (data[0] | data[1] << 8) * 2
        elif command == 0x56:
            if data[0] == 0x30:
                reply = SIGNATURE[data[2]:data[2] + 1]
            else:
                reply = b"\xff"
                if data[0:2] == b"\xac\x80":
                    flash[:] = b"\xff" * len(flash)
        elif command == 0x64:
            flash[address:address + len(data) - 3] = data[3:]
        elif command == 0x74:
            reply = bytes(flash[address:address + (data[0] << 8 | data[1])])
        os.write(master, b"\x14" + reply + b"\x10")
