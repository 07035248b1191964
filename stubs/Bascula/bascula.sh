#!/bin/sh
# Stand-in for a serial scale (báscula conectada por puerto serie). socat makes a pseudo-terminal,
# linked at the path given (default /tmp/zenvirel-bascula), and sends on it one weight frame, CR/LF
# terminated, every half second, as a scale in continuous mode does. Every byte that crosses it is
# shown on standard error (socat -v). Run the POS with LD_PRELOAD=<this folder>/libttymodem.so so
# that Mono's SerialPort can open the pty (see ttymodem.c), and give the link path as the port.
# Usage: stubs/Bascula/bascula.sh [link] [frame]     e.g. bascula.sh /tmp/bascula "ST,GS,+  1.250kg"
set -e
if [ "$1" = "--tramas" ]; then
    while :; do printf '%s\r\n' "$BASCULA_TRAMA"; sleep 0.5; done
fi
dir=$(cd "$(dirname "$0")" && pwd)
enlace=${1:-/tmp/zenvirel-bascula}
export BASCULA_TRAMA="${2:-ST,GS,+  1.250kg}"
[ -f "$dir/libttymodem.so" ] || gcc -shared -fPIC -o "$dir/libttymodem.so" "$dir/ttymodem.c" -ldl
echo "Báscula en $enlace (trama \"$BASCULA_TRAMA\"); POS con LD_PRELOAD=$dir/libttymodem.so" >&2
exec socat -v pty,raw,echo=0,link="$enlace" EXEC:"$dir/bascula.sh --tramas"
