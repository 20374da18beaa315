#!/usr/bin/env bash
# Sets up and starts the stand-in server (stubs/TradeLockerStandIn) for the hosts the program
# names: maps them to 127.0.0.1 in /etc/hosts, makes a certificate for them once (signed by a
# certificate authority of its own, added to the system's trusted store), builds the stand-in
# and starts it in the background on 127.0.0.1:443, then waits until it answers.
# Idempotent: run again, it changes nothing and leaves the one server running. Needs root.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
hosts=(demo.tradelocker.com live.tradelocker.com brivavan.example)
state=/var/lib/dradanix-standin
mkdir -p "$state"

for host in "${hosts[@]}"; do
  grep -qE "^127\.0\.0\.1[[:space:]]+$host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done

if [ ! -f "$state/standin.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=DradaNix stand-in CA" \
    -keyout "$state/ca.key" -out "$state/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=demo.tradelocker.com" \
    -keyout "$state/standin.key" -out "$state/standin.csr" 2>/dev/null
  san=$(printf 'DNS:%s,' "${hosts[@]}")
  openssl x509 -req -in "$state/standin.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" -CAcreateserial \
    -days 3650 -extfile <(printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "${san%,}") \
    -out "$state/standin.crt" 2>/dev/null
fi
if ! cmp -s "$state/ca.crt" /usr/local/share/ca-certificates/dradanix-standin-ca.crt; then
  cp "$state/ca.crt" /usr/local/share/ca-certificates/dradanix-standin-ca.crt
  update-ca-certificates >/dev/null
fi

answers() { curl -sf --max-time 2 "https://brivavan.example/check-login.php" | grep -q "User not found"; }

if ! answers; then
  dotnet build "$here/TradeLockerStandIn" -c Release -o "$state/bin" -v q -nologo >/dev/null
  STANDIN_CERT="$state/standin.crt" STANDIN_KEY="$state/standin.key" \
    setsid nohup dotnet "$state/bin/TradeLockerStandIn.dll" "$here/TradeLockerStandIn/standin-data.json" \
    > "$state/standin.log" 2>&1 < /dev/null &
  for _ in $(seq 1 60); do
    answers && break
    sleep 1
  done
  answers || { echo "the stand-in did not answer; see $state/standin.log" >&2; exit 1; }
fi
echo "stand-in answering on https://demo.tradelocker.com, live.tradelocker.com and brivavan.example"
