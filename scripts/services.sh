#!/bin/bash
# Starts what the program talks to: MariaDB on 127.0.0.1:3307 (data in .data/, git-ignored)
# and CUPS with a cups-pdf printer. Writes WukongPOS.ini beside the exe given as $1.
set -e
ROOT=$(cd "$(dirname "$0")/.." && pwd)
DATA=$ROOT/.data
mkdir -p "$DATA" "$HOME/Desktop"   # several forms export to the desktop folder
# ODBC length fix between Mono and the MariaDB driver (scripts/odbcfix); start.sh and test.sh set MONO_CONFIG
gcc -shared -fPIC -O2 -o "$DATA/libodbcfix.so" "$ROOT/scripts/odbcfix/odbcfix.c" -Wl,--no-as-needed "$(ls /usr/lib/*/libodbc.so.2 | head -1)" -ldl
sed "s|</configuration>|\t<dllmap dll=\"libodbc.so.2\" target=\"$DATA/libodbcfix.so\" os=\"!windows\"/>\n</configuration>|" /etc/mono/config > "$DATA/mono.config"
if [ ! -d "$DATA/mysql/mysql" ]; then
  mariadb-install-db --no-defaults --user=root --datadir="$DATA/mysql" --auth-root-authentication-method=normal >"$DATA/install-db.log" 2>&1
fi
if ! mariadb-admin --no-defaults -h127.0.0.1 -P3307 -uroot ping >/dev/null 2>&1; then
  # MySQL 5-era sql_mode (no strict mode): the code's SQL was written for one
  nohup mariadbd --no-defaults --user=root --datadir="$DATA/mysql" --port=3307 --bind-address=127.0.0.1 \
    --socket="$DATA/mysqld.sock" --pid-file="$DATA/mysqld.pid" --sql-mode=NO_ENGINE_SUBSTITUTION \
    --local-infile=1 --character-set-server=utf8mb4 --collation-server=utf8mb4_unicode_ci \
    --log-bin-trust-function-creators=1 --max-allowed-packet=256M >"$DATA/mysqld.log" 2>&1 &
  for i in $(seq 60); do mariadb-admin --no-defaults -h127.0.0.1 -P3307 -uroot ping >/dev/null 2>&1 && break; sleep 0.5; done
fi
mariadb --no-defaults -h127.0.0.1 -P3307 -uroot -e "CREATE USER IF NOT EXISTS 'zhaocai'@'%' IDENTIFIED BY 'pos1234'; CREATE USER IF NOT EXISTS 'zhaocai'@'localhost' IDENTIFIED BY 'pos1234'; GRANT ALL ON *.* TO 'zhaocai'@'%' WITH GRANT OPTION; GRANT ALL ON *.* TO 'zhaocai'@'localhost' WITH GRANT OPTION; FLUSH PRIVILEGES;"
# CUPS with a PDF printer (cups-pdf writes to /root/PDF or /var/spool/cups-pdf)
if ! lpstat -r >/dev/null 2>&1 || lpstat -r | grep -q "not running"; then
  (cupsd >/dev/null 2>&1 || /usr/sbin/cupsd) || true
  sleep 1
fi
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null || lpadmin -p PDF -E -v cups-pdf:/ -m raw || true
if [ -n "$1" ]; then
  INI="$(dirname "$1")/WukongPOS.ini"
  if [ ! -f "$INI" ]; then
    printf 'dbhost=127.0.0.1\ndbport=3307\ndbname=zhaocaipos\ndbuid=zhaocai\ndbpwd=pos1234\nprinter=PDF\n' > "$INI"
  fi
fi
