#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono; the results go to test-results*.xml.
# The BootP/DHCP tests send broadcasts, so they run inside a network namespace of their own
# (needs root), where a veth pair keeps every packet inside.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build SydaRio.sln -nologo -v q || exit 1
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
tests=tests/SydaRio.Tests/bin/Debug/net48/SydaRio.Tests.dll

# The controller stand-in's HTTPS certificate (for its addresses 127.0.0.x), made once beside the
# tests and trusted in Mono's certificate store, as a machine trusts its controllers' certificates
# (Mono checks an address against the DNS names only; cert-sync keeps the one certificate a name
# gives, so each new one is named anew).
cert="$(dirname "$tests")/StandInController"
if [ ! -f "$cert.pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=controller stand-in $(date +%s)" -keyout "$cert.key" -out "$cert.crt" \
        -addext "subjectAltName=$(seq -s, -f 'IP:127.0.0.%g' 1 254),$(seq -s, -f 'DNS:127.0.0.%g' 1 254)" 2>/dev/null &&
    openssl pkcs12 -export -legacy -passout pass: -inkey "$cert.key" -in "$cert.crt" -out "$cert.pfx" &&
    cert-sync --quiet --user "$cert.crt" >/dev/null || exit 1
fi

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
