#!/bin/bash
# Sets up and starts the stand-ins for the launcher's outside services (README, "Stand-ins"):
# a CA and certificate trusted by the system and Mono, hosts entries for the service names,
# the sample client published as a signed release, the HTTPS server on 127.0.0.1:443 and the
# game server. Safe to run twice. With --launcher-update it also publishes launcher 1.0.1.
# Needs root, openssl and the packages the README names. Each CA has a name of its own, so
# the Mono store never keeps an older one of the same name.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p run www
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

if [ ! -f run/server.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ZenveBex stand-in CA $(date +%s%N)" \
    -keyout run/ca.key -out run/ca.pem 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=downloads.launcher.example" \
    -keyout run/server.key -out run/server.csr 2>/dev/null
  printf 'subjectAltName=DNS:downloads.launcher.example,DNS:zenvebex.example\n' > run/san.ext
  openssl x509 -req -in run/server.csr -CA run/ca.pem -CAkey run/ca.key -CAcreateserial -days 3650 \
    -extfile run/san.ext -out run/server.pem 2>/dev/null
fi
if ! cmp -s run/ca.pem /usr/local/share/ca-certificates/zenvebex-stand-in.crt; then
  cp run/ca.pem /usr/local/share/ca-certificates/zenvebex-stand-in.crt
  update-ca-certificates >/dev/null 2>&1
fi
for name in downloads.launcher.example zenvebex.example game.zenvebex.example; do
  grep -q "[[:space:]]$name\$" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done

dotnet build StandIn -c Release -o run/standin -v q -nologo >/dev/null
dotnet build L2 -c Release -o run/l2 -v q -nologo >/dev/null
rm -rf run/client && cp -r sample-client run/client && cp run/l2/L2.exe run/client/system/L2.exe
dotnet run/standin/StandIn.dll publish run/client www 1.0.0
cp -r site/. www/
if [ "${1:-}" = "--launcher-update" ]; then
  dotnet build ../src/ZenveBexLauncher.csproj -c Release -p:Version=1.0.1 -o run/launcher-1.0.1 -v q -nologo >/dev/null
  dotnet run/standin/StandIn.dll publish-launcher run/launcher-1.0.1/ZenveBexLauncher.exe www 1.0.1
fi

# Each service is started once; a pid file that names a live process means it runs already.
start() {
  local name=$1; shift
  if [ -f "run/$name.pid" ] && kill -0 "$(cat "run/$name.pid")" 2>/dev/null; then return; fi
  nohup dotnet run/standin/StandIn.dll "$@" > "run/$name.log" 2>&1 &
  echo $! > "run/$name.pid"
}
start serve serve www run/server.pem run/server.key
start game game ${GAME_ARGS:-}
for attempt in $(seq 50); do
  curl -sf -o /dev/null https://zenvebex.example/api/status && exit 0
  sleep 0.2
done
echo "The HTTPS stand-in did not start; see stubs/run/serve.log" >&2
exit 1
