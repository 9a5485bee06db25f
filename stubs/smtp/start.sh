#!/bin/bash
# Starts a real SMTP server (Debian's python3-aiosmtpd, Mailbox handler) on 127.0.0.1:18025 as the stand-in
# for the shop's mail server; every message is saved to the Maildir .data/mail. Points INI at it.
ROOT=$(cd "$(dirname "$0")/../.." && pwd); . "$ROOT/stubs/serve.sh"; PORT=18025; INI="$1"
mkdir -p "$ROOT/.data"
up $PORT "$ROOT/.data/smtp.log" /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:$PORT -c aiosmtpd.handlers.Mailbox "$ROOT/.data/mail"
ini fac_smtp_host 127.0.0.1
ini fac_smtp_port $PORT
ini fac_smtp_ssl 0
ini fac_smtp_from facturas@tienda.example
