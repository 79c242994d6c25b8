#!/bin/bash
# Modem stand-in for DialerConn: a pty pair (socat) whose device end is the serial port at the path given
# (default /tmp/ttyModem0), and whose far end answers OK to each command line (ended by CR), printing it as "modem <command>".
# Mono's SerialPort opens it when libptyioctl.so (stubs/modem/ptyioctl.c, built beside IxririoLib.dll) is in LD_PRELOAD.
if [ "$1" = "--answer" ]; then
    while IFS= read -r -d $'\r' cmd; do
        printf '%s\r\nOK\r\n' "$cmd"
        printf 'modem %s\n' "$cmd" >&2
    done
    exit 0
fi
exec socat pty,raw,echo=0,link="${1:-/tmp/ttyModem0}" EXEC:"$0 --answer"
