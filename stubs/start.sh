#!/bin/bash
# Starts the stand-ins (stubs/realm_stub.py) for the realm web service, the release host and the
# game server on this machine: a test CA and certificate that the system and Mono trust, both host
# names in /etc/hosts, the game stand-in's jar in the release, and a newer launcher build (0.1.31)
# for the self-update path. Run as root from the project's root after the launcher is built.
set -e
cd "$(dirname "$0")"
mkdir -p out/release/libraries out/release/game/config out/state
if [ ! -f out/server.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Realm Test CA" -keyout out/ca.key -out out/ca.pem \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=realm-launcher.example" -keyout out/server.key -out out/server.csr 2>/dev/null
  printf 'subjectAltName=DNS:realm-launcher.example,DNS:release-host.example\nextendedKeyUsage=serverAuth\n' > out/san.cnf
  openssl x509 -req -in out/server.csr -CA out/ca.pem -CAkey out/ca.key -CAcreateserial -days 3650 -extfile out/san.cnf -out out/server.pem 2>/dev/null
fi
cp out/ca.pem /usr/local/share/ca-certificates/realm-test-ca.crt
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || true
grep -q realm-launcher.example /etc/hosts || echo "127.0.0.1 realm-launcher.example release-host.example" >> /etc/hosts
(cd game && javac -d ../out/classes Game.java && jar cf ../out/release/libraries/game-standin.jar -C ../out/classes .)
echo "# Настройки клиента: этот файл игрок может менять" > out/release/game/config/realm.cfg
[ -f out/next/Launcher.exe ] || dotnet build ../Launcher.csproj -c Release -o out/next -p:FileVersion=0.1.31 >/dev/null
pkill -f realm_stub.py || true
nohup python3 realm_stub.py --cert out/server.pem --key out/server.key --release out/release --state out/state \
  --launcher out/next/Launcher.exe --launcher-version 0.1.31 > out/stub.log 2>&1 &
for i in $(seq 50); do curl -sf https://realm-launcher.example/api/health >/dev/null && exit 0; sleep 0.2; done
echo "stand-in did not start" >&2; cat out/stub.log >&2; exit 1
