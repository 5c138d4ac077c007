#!/bin/sh
# Starts TcpDemo on a pseudo-terminal pair, /dev/ttyUSB0 its end, with the printer stand-in on the other end.
# --no-printer: the pair alone, nothing behind it.
cd "$(dirname "$0")/.."
rm -f /dev/ttyUSB0 /tmp/printer
socat pty,rawer,link=/dev/ttyUSB0 pty,rawer,link=/tmp/printer &
pids=$!
while [ ! -e /tmp/printer ]; do sleep 0.1; done
if [ "$1" != --no-printer ]; then
	mono stubs/bin/Debug/net48/Printer.exe /tmp/printer &
	pids="$pids $!"
fi
mono src/bin/Debug/net48/TcpDemo.exe
kill $pids
