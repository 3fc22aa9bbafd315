#!/bin/bash
# Prepares a Debian 12 machine, as root, to build, start and test the seven programs: Mono with
# WinForms, Xvfb and xdotool, a stand-in CA trusted by Mono with one certificate for both stand-in
# servers, their host names on 127.0.0.1, and the stand-in spooler. Safe to run again.
set -e
cd "$(dirname "$0")"
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq mono-devel libmono-system-windows-forms4.0-cil libmono-system-security4.0-cil \
  ca-certificates-mono xvfb xdotool python3-aiosmtpd openssl gcc >/dev/null
mkdir -p build
if [ ! -f build/server.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Norbeza stand-in CA" \
    -keyout build/ca.key -out build/ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=smtp.ionos.co.uk" -keyout build/server.key -out build/server.csr 2>/dev/null
  openssl x509 -req -in build/server.csr -CA build/ca.crt -CAkey build/ca.key -CAcreateserial -days 3650 \
    -extfile <(echo "subjectAltName=DNS:smtp.ionos.co.uk,DNS:licensing-service.example") -out build/server.crt 2>/dev/null
  cat build/server.key build/server.crt > build/server.pem
fi
cp build/ca.crt /usr/local/share/ca-certificates/norbeza-stand-in.crt
update-ca-certificates >/dev/null
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
grep -q "smtp.ionos.co.uk" /etc/hosts || echo "127.0.0.1 smtp.ionos.co.uk licensing-service.example" >> /etc/hosts
gcc -shared -fPIC -o build/winspool.drv winspool.c
