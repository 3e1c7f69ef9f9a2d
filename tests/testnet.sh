#!/usr/bin/env bash
# The project's test network: namespaces PREFIX-c (client), PREFIX-r1..r4 (routers), PREFIX-s (server),
# wired client-r1, r1-r2, r1-r3, r2-r4, r3-r4, r4-server (IPv4 and IPv6; r1 routes by r2, so the path is r1, r2, r4,
# server), with a TCP listener on the server's port 80.
# Traffic never leaves these namespaces.
#   testnet.sh up PREFIX      build it (removes an old one of that prefix first)
#   testnet.sh down PREFIX    remove it
#   testnet.sh change PREFIX  move hop 2 from r2 to r3
# Inside the client, target.test resolves to the server (A and AAAA), v4only.test and www.target.test (the TEST
# job's name) to its IPv4 address only.
set -eu
cmd=$1 p=$2
c=$p-c s=$p-s

down() {
    for ns in $c $p-r1 $p-r2 $p-r3 $p-r4 $s; do
        if ip netns list | grep -qw "$ns"; then
            for pid in $(ip netns pids "$ns"); do kill "$pid" 2>/dev/null || true; done
            ip netns del "$ns"
        fi
    done
    rm -rf "/etc/netns/$c"
}

link() { # link NS1 IF1 ADDR1 ADDR6_1 NS2 IF2 ADDR2 ADDR6_2
    ip link add "$2" netns "$1" type veth peer name "$6" netns "$5"
    ip -n "$1" addr add "$3" dev "$2"; ip -n "$1" addr add "$4" dev "$2" nodad; ip -n "$1" link set "$2" up
    ip -n "$5" addr add "$7" dev "$6"; ip -n "$5" addr add "$8" dev "$6" nodad; ip -n "$5" link set "$6" up
    # Checksums are computed when sent, as on a real wire: veth leaves them to an offload, so captured
    # frames would carry wrong ones.
    ip netns exec "$1" ethtool -K "$2" tx off >/dev/null; ip netns exec "$5" ethtool -K "$6" tx off >/dev/null
}

route() { # route NS DEST VIA4 VIA6
    ip -n "$1" route add "$2" via "$3"
    if [ "$2" = default ]; then ip -n "$1" -6 route add default via "$4"; fi
}

case $cmd in
up)
    down
    for ns in $c $p-r1 $p-r2 $p-r3 $p-r4 $s; do
        ip netns add "$ns"
        ip -n "$ns" link set lo up
    done
    for ns in $p-r1 $p-r2 $p-r3 $p-r4; do
        ip netns exec "$ns" sysctl -qw net.ipv4.ip_forward=1 net.ipv4.icmp_ratelimit=0 \
            net.ipv6.conf.all.forwarding=1 net.ipv6.icmp.ratelimit=0
    done
    link $c eth0 198.51.100.2/24 2001:db8:100::2/64 $p-r1 to-c 198.51.100.1/24 2001:db8:100::1/64
    link $p-r1 to-r2 198.51.101.1/24 2001:db8:101::1/64 $p-r2 to-r1 198.51.101.2/24 2001:db8:101::2/64
    link $p-r1 to-r3 198.51.102.1/24 2001:db8:102::1/64 $p-r3 to-r1 198.51.102.2/24 2001:db8:102::2/64
    link $p-r2 to-r4 198.51.103.1/24 2001:db8:103::1/64 $p-r4 to-r2 198.51.103.2/24 2001:db8:103::2/64
    link $p-r3 to-r4 198.51.104.1/24 2001:db8:104::1/64 $p-r4 to-r3 198.51.104.2/24 2001:db8:104::2/64
    link $p-r4 to-s 203.0.113.1/24 2001:db8:113::1/64 $s eth0 203.0.113.10/24 2001:db8:113::10/64
    route $c default 198.51.100.1 2001:db8:100::1
    route $p-r1 default 198.51.101.2 2001:db8:101::2
    route $p-r2 default 198.51.103.2 2001:db8:103::2
    route $p-r2 198.51.100.0/24 198.51.101.1; ip -n $p-r2 -6 route add 2001:db8:100::/64 via 2001:db8:101::1
    route $p-r3 default 198.51.104.2 2001:db8:104::2
    route $p-r3 198.51.100.0/24 198.51.102.1; ip -n $p-r3 -6 route add 2001:db8:100::/64 via 2001:db8:102::1
    route $p-r4 default 198.51.103.1 2001:db8:103::1
    route $s default 203.0.113.1 2001:db8:113::1
    mkdir -p "/etc/netns/$c"
    printf '127.0.0.1\tlocalhost\n203.0.113.10\ttarget.test\n2001:db8:113::10\ttarget.test\n203.0.113.10\tv4only.test\n203.0.113.10\twww.target.test\n' \
        > "/etc/netns/$c/hosts"
    # The server answers without TCP timestamps, as Windows does by default: Linux silently drops an ACK probe
    # whose timestamp fails its PAWS check, so a trace on an open connection would not see the endpoint. It also
    # answers every ACK probe: Linux answers out-of-window ACKs at most once each 500 ms, so after a path change the
    # endpoint's probe went unanswered and the endpoint showed one hop further on.
    ip netns exec $s sysctl -qw net.ipv4.tcp_timestamps=0 net.ipv4.tcp_invalid_ratelimit=0
    ip netns exec $s setsid socat TCP6-LISTEN:80,ipv6only=0,fork,reuseaddr SYSTEM:'echo hi' </dev/null >/dev/null 2>&1 &
    # Fill the neighbour tables so that the first probes are not lost to address resolution.
    ip netns exec $c ping -c1 -W2 203.0.113.10 >/dev/null || true
    ip netns exec $c ping -6 -c1 -W2 2001:db8:113::10 >/dev/null || true
    ;;
down)
    down
    ;;
change)
    ip -n $p-r1 route replace default via 198.51.102.2
    ip -n $p-r1 -6 route replace default via 2001:db8:102::2
    ;;
esac
