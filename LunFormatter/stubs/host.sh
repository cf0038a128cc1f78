#!/bin/sh
# Stand-in Windows host for LunFormatter (see the README): runs the command given in a fresh network
# namespace with lo up (unshare; needs root), with stubs/bin (devcon.exe, netsh, Set-IscsiServerTarget)
# first on PATH, and with the stand-in VRM server (config VRM_CONFIG, else stubs/VrmServer/vrm.conf)
# started before and stopped after it. Exits with the command's exit code.
stubs=$(cd "$(dirname "$0")" && pwd)
if [ -z "$LUNFORMATTER_HOST" ]; then
    LUNFORMATTER_HOST=1 exec unshare -n -m "$0" "$@"
fi
mount -t sysfs sysfs /sys
ip link set lo up
export PATH="$stubs/bin:$PATH"
mono "$stubs/VrmServer/bin/Debug/net48/VrmServer.exe" "${VRM_CONFIG:-$stubs/VrmServer/vrm.conf}" &
server=$!
sleep 1
"$@"
rc=$?
kill "$server"
exit $rc
