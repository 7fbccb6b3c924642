#!/usr/bin/env bash
# Stand-in for the scale (a device): a pty pair made by socat, one end at $1 (the com of scale.txt).
# Each reading typed on standard input is sent as the scale sends it: STX, the text, CR LF.
while IFS= read -r reading; do printf '\002%s\r\n' "$reading"; done | socat -u STDIN "PTY,link=$1,raw,echo=0"
