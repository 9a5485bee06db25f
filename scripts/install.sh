#!/bin/bash
# Installs the Debian packages the program, its build and its stand-ins need (idempotent).
set -e
PKGS="mono-complete mariadb-server mariadb-client odbc-mariadb unixodbc xvfb xauth xdotool fonts-noto-cjk
 cups printer-driver-cups-pdf p7zip-full espeak-ng python3-aiosmtpd imagemagick poppler-utils gcc iproute2 openssl"
missing=""
for p in $PKGS; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends $missing
fi
# NetFind.DriverName() falls back to {MySQL ODBC 3.51 Driver} without the Windows registry
so=$(ls /usr/lib/*/odbc/libmaodbc.so 2>/dev/null | head -1)
if ! grep -q "MySQL ODBC 3.51 Driver" /etc/odbcinst.ini 2>/dev/null; then
  printf '[MySQL ODBC 3.51 Driver]\nDescription=MariaDB Connector/ODBC\nDriver=%s\n' "$so" >> /etc/odbcinst.ini
fi
