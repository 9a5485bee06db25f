#!/bin/bash
# Starts a real SMTP server (Debian's python3-aiosmtpd, Mailbox handler) on 127.0.0.1:18025 as the stand-in
# for the shop's mail server; every message is saved to the Maildir .data/mail. Points INI at it.
ROOT=$(cd "$(dirname "$0")/../.." && pwd)
PORT=18025
if ! (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null; then
  mkdir -p "$ROOT/.data"
  nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:$PORT -c aiosmtpd.handlers.Mailbox "$ROOT/.data/mail" >"$ROOT/.data/smtp.log" 2>&1 &
fi
INI=$1
[ -n "$INI" ] || exit 0
touch "$INI"
add() { grep -q "^$1=" "$INI" || echo "$1=$2" >> "$INI"; }
add fac_smtp_host 127.0.0.1
add fac_smtp_port $PORT
add fac_smtp_ssl 0
add fac_smtp_from facturas@tienda.example
