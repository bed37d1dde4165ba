#!/usr/bin/python3
"""Stand-in for a Modbus device: not the real hardware that TelvaDex talks to.

One unit (address 1) on Debian's python3-pymodbus (3.0.0). Its holding and input registers
start at address 0 with the values given on the command line (decimal or 0x hex, a negative
value is stored as its 16-bit two's complement); writes with functions 5 (coil) and 6
(register) change them. It is served as Modbus TCP on 127.0.0.1 at a given port, or on a
serial line (one end of a socat pty pair) with RTU or ASCII framing.

    modbus_device.py --tcp 5020 --holding 1,0xFFFE --input 7
    modbus_device.py --serial /tmp/ttyDevice --framer ascii --holding 1,2,3
"""
import argparse

from pymodbus.datastore import ModbusSequentialDataBlock, ModbusServerContext, ModbusSlaveContext
from pymodbus.server import StartSerialServer, StartTcpServer
from pymodbus.transaction import ModbusAsciiFramer, ModbusRtuFramer

SIZE = 100


def block(text):
    values = [int(v, 0) & 0xFFFF for v in text.split(",") if v]
    return ModbusSequentialDataBlock(0, values + [0] * (SIZE - len(values)))


parser = argparse.ArgumentParser()
where = parser.add_mutually_exclusive_group(required=True)
where.add_argument("--tcp", type=int, metavar="PORT")
where.add_argument("--serial", metavar="DEVICE")
parser.add_argument("--framer", choices=["rtu", "ascii"], default="rtu")
parser.add_argument("--holding", default="")
parser.add_argument("--input", default="")
args = parser.parse_args()

unit = ModbusSlaveContext(hr=block(args.holding), ir=block(args.input), co=block(""),
                          di=block(""), zero_mode=True)
context = ModbusServerContext(slaves={1: unit}, single=False)
if args.tcp:
    StartTcpServer(context=context, address=("127.0.0.1", args.tcp))
else:
    framer = ModbusAsciiFramer if args.framer == "ascii" else ModbusRtuFramer
    StartSerialServer(context=context, framer=framer, port=args.serial, baudrate=9600)
