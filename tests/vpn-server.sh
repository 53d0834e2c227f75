#!/bin/sh
# A throwaway OpenVPN server on 127.0.0.1 for the VPN tests: makes a CA, server and client certificate in DIR,
# writes DIR/client.ovpn, then runs the server in the foreground. Pushes no routes. Usage: vpn-server.sh DIR PORT
set -e
dir=$1 port=$2
mkdir -p "$dir" && cd "$dir"
key() { openssl genpkey -algorithm EC -pkeyopt ec_paramgen_curve:P-256 -out "$1.key" 2>/dev/null; }
key ca && openssl req -x509 -new -key ca.key -subj /CN=test-ca -days 2 -out ca.crt
for name in server client; do
  key $name && openssl req -new -key $name.key -subj /CN=$name -out $name.csr
  printf 'extendedKeyUsage=%s\n' "$([ $name = server ] && echo serverAuth || echo clientAuth)" > $name.ext
  openssl x509 -req -in $name.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 2 -extfile $name.ext -out $name.crt 2>/dev/null
done
printf 'client\ndev tun\nproto udp\nremote 127.0.0.1 %s\nnobind\n<ca>\n%s\n</ca>\n<cert>\n%s\n</cert>\n<key>\n%s\n</key>\n' \
  "$port" "$(cat ca.crt)" "$(cat client.crt)" "$(cat client.key)" > client.ovpn
exec openvpn --dev tun --proto udp --local 127.0.0.1 --port "$port" --server 10.8.0.0 255.255.255.0 --topology subnet \
  --dh none --ca ca.crt --cert server.crt --key server.key
