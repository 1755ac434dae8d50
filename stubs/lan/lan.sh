#!/usr/bin/env bash
# Stand-in for a classroom Wi-Fi: gives device N its own network namespace on a bridge, with address
# 192.168.77.N and the host name mapped to it, runs COMMAND there, then removes the device.
# The bridge has no address and no uplink, so no traffic leaves this machine.
# Usage: stubs/lan/lan.sh N COMMAND...
set -u
n=$1; shift
ns=device$n
ip link show lan0 >/dev/null 2>&1 || { ip link add lan0 type bridge && ip link set lan0 up; }
ip netns add "$ns"
ip link add "lan$n" type veth peer name "wifi$n"
ip link set "lan$n" master lan0 up
ip link set "wifi$n" netns "$ns"
ip -n "$ns" addr add "192.168.77.$n/24" dev "wifi$n"
ip -n "$ns" link set "wifi$n" up
ip -n "$ns" link set lo up
mkdir -p "/etc/netns/$ns"
printf '127.0.0.1 localhost\n192.168.77.%s %s\n' "$n" "$(hostname)" > "/etc/netns/$ns/hosts"
ip netns exec "$ns" "$@"
rc=$?
ip link del "lan$n" 2>/dev/null
ip netns del "$ns"
rm -rf "/etc/netns/$ns"
exit $rc
