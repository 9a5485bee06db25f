#!/bin/bash
# Installs the Debian packages the program, its build and its stand-ins need (idempotent).
set -e
PKGS="mono-complete mariadb-server mariadb-client odbc-mariadb unixodbc xvfb xauth xdotool fonts-noto-cjk fonts-droid-fallback fonts-symbola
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
# The Windows fonts the forms name: a CJK face for "Microsoft YaHei" (else Mono draws no Chinese in short labels)
if [ ! -f /etc/fonts/local.conf ] || ! grep -q "Symbola" /etc/fonts/local.conf; then
  cat > /etc/fonts/local.conf <<'XML'
<?xml version="1.0"?>
<!DOCTYPE fontconfig SYSTEM "fonts.dtd">
<fontconfig>
  <match><test name="family"><string>Microsoft YaHei</string></test><edit name="family" mode="prepend" binding="strong"><string>Droid Sans Fallback</string></edit></match>
  <match><test name="family"><string>Microsoft YaHei UI</string></test><edit name="family" mode="prepend" binding="strong"><string>Droid Sans Fallback</string></edit></match>
  <match><test name="family"><string>Segoe UI Emoji</string></test><edit name="family" mode="prepend" binding="strong"><string>Symbola</string></edit></match>
  <match><test name="family"><string>Consolas</string></test><edit name="family" mode="prepend" binding="strong"><string>DejaVu Sans Mono</string></edit></match>
</fontconfig>
XML
  fc-cache -f >/dev/null 2>&1 || true
fi
