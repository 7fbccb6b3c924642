#!/usr/bin/env bash
# Starts the service of a scale ($2, by default the first scale section of scale.txt) under mono-service from the exe's
# folder ($1, by default the build's), with the stand-ins: the i21 server on the port of scale.txt's i21, the scale on
# its com. Each line of standard input is a reading the scale sends; the end of the input stops the service (SIGTERM:
# OnStop), then the stand-ins.
stubs=$(cd "$(dirname "$0")" && pwd)
dir=$(cd "${1:-$stubs/../src/bin/Debug/net48}" && pwd)
name=${2:-$(awk '{ sub(/\r$/, "") } /^\[/ { s = tolower(substr($0, 2, length($0) - 2)); if (s != "global" && s != "dbcon") { print s; exit } }' "$dir/scale.txt")}
com=$(awk -v s="[$name]" '{ sub(/\r$/, "") } /^\[/ { here = tolower($0) == s } here && /^com=/ { print substr($0, 5); exit }' "$dir/scale.txt")
port=$(sed -n 's/^i21=[^:]*:\([0-9]*\).*/\1/p' "$dir/scale.txt" | head -n 1)
mono "$stubs/I21Stub/bin/I21Stub.exe" "$port" "$stubs/delimiterformats.txt" & i21=$!
fifo=$(mktemp -u) && mkfifo "$fifo"
bash "$stubs/scale.sh" "$com" < "$fifo" & scale=$!
exec 3> "$fifo" && rm "$fifo"
for i in $(seq 50); do [ -e "$com" ] && (: < "/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
cd "$dir" && rm -f service.lock
LD_PRELOAD="$stubs/I21Stub/bin/ptyioctl.so" mono /usr/lib/mono/4.5/mono-service.exe -l:service.lock "-n:braneTra $name" ScaleSerialService.exe & service=$!
cat >&3
kill -TERM $service; wait $service
exec 3>&-; wait $scale
kill $i21; wait $i21 2>/dev/null
exit 0
