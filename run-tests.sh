#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono; the results go to test-results*.xml.
# The BootP/DHCP tests send broadcasts, so they run inside a network namespace of their own
# (needs root), where a veth pair keeps every packet inside.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build SydaRio.sln -nologo -v q || exit 1
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
tests=tests/SydaRio.Tests/bin/Debug/net48/SydaRio.Tests.dll
mono "$runner" "$tests" -noshadow -notrait Category=NetworkNamespace -xml test-results.xml "$@"
status=$?
[ $# -gt 0 ] && exit $status

ns=sydario-bootp
ip netns del $ns 2>/dev/null
ip netns add $ns &&
ip -n $ns link set lo up &&
ip -n $ns link add veth-server type veth peer name veth-controller &&
ip -n $ns addr add 10.77.0.1/24 dev veth-server &&
ip -n $ns addr add 10.77.0.3/24 dev veth-server &&
ip -n $ns addr add 10.77.0.2/24 dev veth-controller &&
ip -n $ns addr add 10.77.0.10/24 dev veth-controller &&
ip -n $ns link set veth-server up &&
ip -n $ns link set veth-controller up &&
ip -n $ns route add 255.255.255.255 dev veth-server &&
ip netns exec $ns mono "$runner" "$tests" -noshadow -trait Category=NetworkNamespace -xml test-results-netns.xml || status=1
ip netns del $ns
exit $status
