#!/usr/bin/env bash
# Installs where absent and starts what the API needs on this machine: PostgreSQL 15 (role and
# database "ocr"), RabbitMQ (guest/guest on 5672), the S3 server (moto on 127.0.0.1:9000) and
# stubs/Services (127.0.0.1:5090).
set -euo pipefail
cd "$(dirname "$0")/.."

need=()
command -v pg_ctlcluster >/dev/null || need+=(postgresql)
command -v rabbitmq-server >/dev/null || [ -x /usr/sbin/rabbitmq-server ] || need+=(rabbitmq-server)
command -v pdftotext >/dev/null || need+=(poppler-utils)
command -v tesseract >/dev/null || need+=(tesseract-ocr)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
command -v moto_server >/dev/null || pip install -q 'moto[server]'

pg_ctlcluster 15 main start 2>/dev/null || true
for _ in $(seq 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='ocr'\"" | grep -q 1 \
  || su postgres -c "psql -qc \"CREATE ROLE ocr LOGIN PASSWORD 'ocr' CREATEDB\""
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname='ocr'\"" | grep -q 1 \
  || su postgres -c "psql -qc 'CREATE DATABASE ocr OWNER ocr'"

if ! rabbitmqctl -q status >/dev/null 2>&1; then
  (setsid /usr/sbin/rabbitmq-server >/tmp/rabbitmq.log 2>&1 &)
fi
for _ in $(seq 60); do rabbitmqctl -q status >/dev/null 2>&1 && break; sleep 1; done

if ! curl -s -o /dev/null http://127.0.0.1:9000/; then
  (setsid moto_server -H 127.0.0.1 -p 9000 >/tmp/moto.log 2>&1 &)
fi

if ! curl -s -o /dev/null http://127.0.0.1:5090/; then
  dotnet build -v q stubs/Services >/dev/null
  (setsid dotnet run --no-build --project stubs/Services >/tmp/stubs.log 2>&1 &)
fi
for _ in $(seq 60); do
  curl -s -o /dev/null http://127.0.0.1:9000/ && curl -s -o /dev/null http://127.0.0.1:5090/ && exit 0
  sleep 1
done
echo "services did not start" >&2
exit 1
