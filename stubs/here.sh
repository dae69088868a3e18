#!/usr/bin/env bash
# Runs the program on this machine (Debian, no Windows) with the stand-ins of stubs/:
#   bash stubs/here.sh start [ARGS]   builds, then runs the program under Mono with ARGS
#   bash stubs/here.sh test           builds both variants and runs the tests under Xvfb
# Both first install what is missing from Debian's packages, make a local CA and a certificate
# for the site and the ticker once, point their host names at 127.0.0.1, and start
# stubs/server.py on port 443 unless it runs. Needs root (apt-get, /etc/hosts, port 443).
set -euo pipefail
cd "$(dirname "$0")/.."
state=/var/lib/calnenia-stand-in
hosts="calnenia.net www.calnenia.net data-api.binance.vision"

need=()
for p in mono-complete ca-certificates-mono xvfb xauth openssl gcc python3; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if ((${#need[@]})); then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${need[@]}" >/dev/null
fi

# The CA is trusted system-wide; ca-certificates-mono's hook passes it on to Mono.
if [ ! -f "$state/server.crt" ]; then
  mkdir -p "$state"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Calnenia stand-in CA" \
    -keyout "$state/ca.key" -out "$state/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=calnenia.net" \
    -keyout "$state/server.key" -out "$state/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' \
    "$(printf 'DNS:%s,' $hosts '*.calnenia.net' | sed 's/,$//')" > "$state/server.ext"
  openssl x509 -req -in "$state/server.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" -CAcreateserial \
    -days 825 -extfile "$state/server.ext" -out "$state/server.crt" 2>/dev/null
  cp "$state/ca.crt" /usr/local/share/ca-certificates/calnenia-stand-in.crt
  update-ca-certificates >/dev/null
fi
grep -q "calnenia stand-in" /etc/hosts || echo "127.0.0.1 $hosts # calnenia stand-in" >> /etc/hosts

# The server reads a copy of stubs/data, laid anew at each run, which tests may change.
rm -rf "$state/data" && cp -r stubs/data "$state/data"
if ! (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then
  nohup python3 stubs/server.py "$state/data" "$state/server.crt" "$state/server.key" > "$state/server.log" 2>&1 &
  for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.1; done
fi

case "${1:-}" in
  start)
    shift
    dotnet build src/Calnenia.csproj -nologo -v q
    if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a mono src/bin/Debug/net48/Calnenia.exe "$@"; fi
    exec mono src/bin/Debug/net48/Calnenia.exe "$@"
    ;;
  test)
    # The tests run the build with the real WebView2 package too (no runtime here: exit code 3).
    dotnet build src/Calnenia.csproj -nologo -v q -p:WebView2=real
    exec xvfb-run -a -s "-screen 0 1600x1000x24" dotnet test tests/Calnenia.Tests.csproj -nologo
    ;;
  *) echo "usage: bash stubs/here.sh start [ARGS] | test" >&2; exit 2 ;;
esac
