#!/usr/bin/env bash
# Runs a command beside the stand-ins for the hardware TelvaDex talks to, then stops what it
# started, whatever the outcome. It builds the pty shim (pty_modem_shim.c), starts three socat
# pty pairs, and serves the Modbus device stand-in (modbus_device.py) in RTU mode on the first
# pair, in ASCII mode on the second and as Modbus TCP on 127.0.0.1; the third pair is left
# spare for a test to answer on itself. The command runs with the shim preloaded,
# MONO_IOMAP=all, and these set:
#   TELVADEX_RTU_PORT, TELVADEX_ASCII_PORT, TELVADEX_SPARE_PORT  the library's end of each pair
#   TELVADEX_SPARE_DEVICE   the other end of the spare pair
#   TELVADEX_TCP_PORT       the Modbus TCP port
#   TELVADEX_DEVICE         the device stand-in, for a caller that starts one of its own
#   TELVADEX_HOLDING, TELVADEX_INPUT   the registers the devices start with (addresses 0, 1, ...)
# Usage: stubs/with-stand-ins.sh COMMAND [ARGUMENT...]
set -u
here=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
pids=()
stop() {
    kill "${pids[@]}" 2>/dev/null
    wait 2>/dev/null
    rm -rf "$work"
}
trap stop EXIT

# Holding registers: 1234; -2; Int32 100000; float 1.5; "TelvaD"; signed byte -10 (high byte);
# Int32Swapped -100000 and UInt32Swapped 3000000000 (low word first). Input register 0: 4321.
export TELVADEX_HOLDING=1234,-2,0x0001,0x86A0,0x3FC0,0,0x5465,0x6C76,0x6144,0xF600,0x7960,0xFFFE,0x5E00,0xB2D0
export TELVADEX_INPUT=4321
export TELVADEX_DEVICE=$here/modbus_device.py
export TELVADEX_TCP_PORT=${TELVADEX_TCP_PORT:-5020}

gcc -shared -fPIC -o "$work/pty_modem_shim.so" "$here/pty_modem_shim.c" -ldl || exit 1

for name in rtu ascii spare; do
    socat pty,raw,echo=0,link="$work/$name" pty,raw,echo=0,link="$work/$name.device" &
    pids+=($!)
done
device() {
    /usr/bin/python3 "$TELVADEX_DEVICE" "$@" --holding "$TELVADEX_HOLDING" --input "$TELVADEX_INPUT" &
    pids+=($!)
}
ready() {  # waits up to 10 s for a condition
    for _ in $(seq 100); do eval "$1" && return 0; sleep 0.1; done
    echo "stand-in not ready: $1" >&2
    exit 1
}
ready '[ -e "$work/spare.device" ] && [ -e "$work/rtu.device" ] && [ -e "$work/ascii.device" ]'
for name in rtu ascii; do  # each serves once it holds its end of the pair open
    device --serial "$work/$name.device" --framer $name
    ready "ls -l /proc/$!/fd 2>/dev/null | grep -q ' $(readlink -f "$work/$name.device")\$'"
done
device --tcp "$TELVADEX_TCP_PORT"
ready '(exec 3<>"/dev/tcp/127.0.0.1/$TELVADEX_TCP_PORT") 2>/dev/null'

export TELVADEX_RTU_PORT=$work/rtu TELVADEX_ASCII_PORT=$work/ascii
export TELVADEX_SPARE_PORT=$work/spare TELVADEX_SPARE_DEVICE=$work/spare.device
export MONO_IOMAP=all LD_PRELOAD=$work/pty_modem_shim.so
"$@"
