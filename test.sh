#!/usr/bin/env bash
# Builds everything and runs all tests. The Redis tests need Redis on 127.0.0.1:6379: Debian's
# redis-server is installed when missing and started when nothing answers there.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v redis-server >/dev/null; then
  apt-get update -q && apt-get install -y -q redis-server
fi
if ! redis-cli -h 127.0.0.1 -p 6379 ping >/dev/null 2>&1; then
  redis-server --bind 127.0.0.1 --port 6379 --daemonize yes --save '' --appendonly no
  for _ in $(seq 50); do redis-cli -h 127.0.0.1 -p 6379 ping >/dev/null 2>&1 && break; sleep 0.1; done
fi

dotnet build Purchases.slnx
dotnet test Purchases.slnx --no-build
