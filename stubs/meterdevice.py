#!/usr/bin/env python3
#
# stand-in for the meter device, which is hardware on a serial port: it opens a pseudo-terminal, prints its
# path as the first line, then reads the commands that MeterCommunicator sends, prints each one on a line,
# keeps the meter positions and settings that it was sent, and answers every command with a text ending in '!'.
# it runs until it is ended.
#
import os
import tty

FIRMWARE_VERSION = "1.04"
SERIAL_NUMBER = "CM0001234"
MODEL_NUMBER = "CPM-2"

# characters that follow each command letter
LENGTHS = {"m": 4, "d": 5, "h": 4, "s": 9, "t": 5}

meters = [0, 0]
settings = [(0, 0), (0, 0)]


def answer(cmd):
    letter, args = cmd[0], cmd[1:]
    if letter == "m":
        meters[int(args[0]) % 2] = int(args[1:])
    elif letter == "d":
        settings[int(args[0]) % 2] = (int(args[1:3]), int(args[3:]))
    elif letter == "h":
        return FIRMWARE_VERSION
    elif letter == "s":
        return SERIAL_NUMBER
    elif letter == "t":
        return MODEL_NUMBER
    return cmd


def main():
    master, slave = os.openpty()
    tty.setraw(slave)
    # the slave stays open here too, so that reads go on between the program's connections
    print(os.ttyname(slave), flush=True)
    pending = ""
    while True:
        pending += os.read(master, 256).decode("ascii", "replace")
        # a command is a space, a letter and a fixed count of characters: anything else is passed over
        while len(pending) >= 2:
            if pending[0] != " " or pending[1] not in LENGTHS:
                pending = pending[1:]
                continue
            end = 2 + LENGTHS[pending[1]]
            if len(pending) < end:
                break
            cmd, pending = pending[1:end], pending[end:]
            print(cmd, flush=True)
            os.write(master, (answer(cmd) + "!").encode("ascii"))


main()
