#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono; the results go to test-results*.xml.
# The BootP/DHCP tests send broadcasts, so they run inside a network namespace of their own
# (needs root), where a veth pair keeps every packet inside.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build SydaRio.sln -nologo -v q || exit 1
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
tests=tests/SydaRio.Tests/bin/Debug/net48/SydaRio.Tests.dll

# The controller stand-in's HTTPS certificate for its addresses 127.0.0.x (Mono checks an address
# against the DNS names only): made once for the machine and trusted in Mono's certificate store, as
# a machine trusts its controllers' certificates; the stand-in reads it beside the tests. cert-sync
# drops from the user store what the list it is given lacks, so every checkout shares this one and
# syncs it on each run; each new one gets a name of its own, which cert-sync needs to replace one.
certs="${XDG_CONFIG_HOME:-$HOME/.config}/sydario-standin"
if [ ! -f "$certs/StandInController.pfx" ]; then
    mkdir -p "$certs" &&
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=controller stand-in $(date +%s)" \
        -addext "subjectAltName=$(seq -s, -f 'IP:127.0.0.%g' 1 254),$(seq -s, -f 'DNS:127.0.0.%g' 1 254)" \
        -keyout "$certs/StandInController.key" -out "$certs/StandInController.crt" 2>/dev/null &&
    openssl pkcs12 -export -legacy -passout pass: -inkey "$certs/StandInController.key" -in "$certs/StandInController.crt" \
        -out "$certs/StandInController.pfx" || exit 1
fi
cert-sync --quiet --user "$certs/StandInController.crt" >/dev/null && cp "$certs/StandInController.pfx" "$(dirname "$tests")/" || exit 1

# One test class at a time: the stand-ins' SSH logins under Mono time out when every class logs in at once.
mono "$runner" "$tests" -noshadow -parallel none -notrait Category=NetworkNamespace -xml test-results.xml "$@"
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
