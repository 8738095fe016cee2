#!/usr/bin/env bash
# Starts the control-board stand-in (board.py) on a pseudo-terminal made with socat, and runs the
# given command in a private mount namespace where /sys/class/tty is hidden under an empty tmpfs (so
# the serial port list falls back to /dev/ttyS*; .NET falls back only when /sys/class/tty does not
# exist, so the tmpfs covers /sys/class) and the pty is bound over /dev/ttyS0. Root only.
#   stubs/UcbBoard/start-board.sh COMMAND [ARGS...]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=$(mktemp -d)
# A pty has no modem-control lines; modemlines.c answers the DTR/RTS calls the port makes.
cc -shared -fPIC -o "$dir/modemlines.so" "$here/modemlines.c" -ldl
socat pty,raw,echo=0,link="$dir/board" EXEC:"python3 -u $here/board.py" &
socat_pid=$!
trap 'kill $socat_pid 2>/dev/null; rm -rf "$dir"' EXIT
for _ in $(seq 50); do [ -e "$dir/board" ] && break; sleep 0.1; done
# Kept open so that the port closing between the probe and the command runner does not end socat.
exec 3<>"$dir/board"
unshare -m --propagation private bash -c '
  mount -t tmpfs none /sys/class
  mount --bind "$1" /dev/ttyS0
  LD_PRELOAD="$2" exec "${@:3}" 3>&-' unshare-board "$(readlink -f "$dir/board")" "$dir/modemlines.so" "$@"
