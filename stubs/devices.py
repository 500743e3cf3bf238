#!/usr/bin/env python3
"""Stand-in for the measuring devices on a serial line, for the tests and for trying the program.

It makes a pseudo-terminal, links it at LINK (the port name to type into the window) and answers as
the devices SUB:ID, each at sub-address SUB with the number ID as its ID. Its answers are computed
from what it receives:
  serial (default), lines ending in CR: "OP n" selects device n, which answers "OK" (an absent one
  is silent); "CL" deselects all; only the selected device answers the rest. "XX?" answers "XX" and
  the value stored for XX ("ID?" the device's ID), or "ERR" when none was; "XX v" stores v and
  answers "OK", or "ERR" when v is not a number; "XX" alone is an action and answers "OK".
  --modbus ID_REGISTER: Modbus RTU, slave = SUB, with the ID preset in holding register ID_REGISTER;
  function 03 reads and 16 writes holding registers, a register never written answers exception 02,
  another function exception 01; an absent slave or a bad CRC gets no answer.
"""
import argparse
import os
import struct
import tty


class SerialDevices:
    def __init__(self, ids):
        self.ids = ids
        self.values = {sub: {} for sub in ids}
        self.selected = None
        self.pending = b''

    def receive(self, data):
        self.pending += data
        while b'\r' in self.pending:
            line, self.pending = self.pending.split(b'\r', 1)
            answer = self.answer(line.decode('ascii', 'replace').strip())
            if answer is not None:
                yield (answer + '\r').encode('ascii')

    def answer(self, line):
        words = line.split()
        if len(words) == 2 and words[0] == 'OP':
            sub = int(words[1]) if words[1].isdigit() else None
            self.selected = sub if sub in self.ids else None
            return None if self.selected is None else 'OK'
        if line == 'CL':
            self.selected = None
        if self.selected is None or not words:
            return None
        values = self.values[self.selected]
        if line.endswith('?'):
            command = line[:-1]
            if command == 'ID':
                return 'ID' + self.ids[self.selected]
            return command + values[command] if command in values else 'ERR'
        if len(words) == 2:
            try:
                float(words[1])
            except ValueError:
                return 'ERR'
            values[words[0]] = words[1]
        return 'OK'


def crc16(data):
    crc = 0xFFFF
    for byte in data:
        crc ^= byte
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


class ModbusDevices:
    def __init__(self, ids, id_register):
        self.registers = {sub: {id_register: int(ident)} for sub, ident in ids.items()}
        self.pending = b''

    def receive(self, data):
        self.pending += data
        while len(self.pending) >= 8:
            length = 9 + self.pending[6] if self.pending[1] == 16 else 8
            if len(self.pending) < length:
                break
            frame, self.pending = self.pending[:length], self.pending[length:]
            if crc16(frame) == 0 and frame[0] in self.registers:
                answer = bytes([frame[0]]) + self.answer(self.registers[frame[0]], frame)
                yield answer + struct.pack('<H', crc16(answer))

    @staticmethod
    def answer(registers, frame):
        function = frame[1]
        start, count = struct.unpack('>HH', frame[2:6])
        numbers = range(start, start + count)
        if function == 3:
            if any(number not in registers for number in numbers):
                return bytes([function | 0x80, 2])
            return bytes([3, 2 * count]) + b''.join(struct.pack('>H', registers[n]) for n in numbers)
        if function == 16:
            registers.update(zip(numbers, struct.unpack('>%dH' % count, frame[7:7 + 2 * count])))
            return frame[1:6]
        return bytes([function | 0x80, 1])


def main():
    parser = argparse.ArgumentParser(description='Devices on a serial line, behind a pseudo-terminal.')
    parser.add_argument('--modbus', type=int, metavar='ID_REGISTER', help='answer Modbus RTU')
    parser.add_argument('link', help='path to link the pseudo-terminal at')
    parser.add_argument('devices', nargs='+', metavar='SUB:ID')
    args = parser.parse_args()
    ids = {int(sub): ident for sub, ident in (device.split(':') for device in args.devices)}
    devices = SerialDevices(ids) if args.modbus is None else ModbusDevices(ids, args.modbus)

    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(args.link):
        os.remove(args.link)
    os.symlink(os.ttyname(slave), args.link)
    # The slave end stays open here too, so that the program may close and open the port again.
    while True:
        for answer in devices.receive(os.read(master, 1024)):
            os.write(master, answer)


if __name__ == '__main__':
    main()
