#!/bin/bash
# Stand-in for a shop LAN with the main server on it (for 连接服务器 / ServerFindForm / NetFind), NOT a real
# network. NetFind scans every /24 of the machine's own addresses, so it is only ever run inside the two
# network namespaces made here, joined by one veth pair and reaching nothing else:
#   i8srv  10.208.8.200/24  "test host": its own MariaDB on 10.208.8.200:3307 (user zhaocai / pos1234,
#                           database zhaocaipos with an articulo table, data in $DIR)
#   i8cli  10.208.8.10/24  the till: run the program with  ip netns exec i8cli <command>
# Not started by the lead's start script (no start.sh); stop with down.sh. Needs root.
set -e
DIR=${1:-/tmp/i8lan}
mkdir -p "$DIR"
ip netns list | grep -qw i8srv || ip netns add i8srv
ip netns list | grep -qw i8cli || ip netns add i8cli
if ! ip netns exec i8cli ip link show i8c0 >/dev/null 2>&1; then
  ip link add i8c0 type veth peer name i8s0
  ip link set i8c0 netns i8cli; ip link set i8s0 netns i8srv
  ip netns exec i8cli ip addr add 10.208.8.10/24 dev i8c0
  ip netns exec i8srv ip addr add 10.208.8.200/24 dev i8s0
fi
for n in i8cli i8srv; do ip netns exec $n ip link set lo up; done
ip netns exec i8cli ip link set i8c0 up; ip netns exec i8srv ip link set i8s0 up
if [ ! -d "$DIR/data/mysql" ]; then
  mariadb-install-db --no-defaults --user=root --datadir="$DIR/data" --auth-root-authentication-method=normal >"$DIR/install.log" 2>&1
fi
if ! ip netns exec i8srv mariadb-admin --no-defaults --socket="$DIR/mysqld.sock" -uroot ping >/dev/null 2>&1; then
  ip netns exec i8srv nohup mariadbd --no-defaults --user=root --datadir="$DIR/data" --port=3307 --bind-address=10.208.8.200 \
    --socket="$DIR/mysqld.sock" --pid-file="$DIR/mysqld.pid" --sql-mode=NO_ENGINE_SUBSTITUTION >"$DIR/mysqld.log" 2>&1 &
  for i in $(seq 60); do ip netns exec i8srv mariadb-admin --no-defaults --socket="$DIR/mysqld.sock" -uroot ping >/dev/null 2>&1 && break; sleep 0.5; done
fi
mariadb --no-defaults --socket="$DIR/mysqld.sock" -uroot -e "CREATE USER IF NOT EXISTS 'zhaocai'@'%' IDENTIFIED BY 'pos1234'; GRANT ALL ON *.* TO 'zhaocai'@'%'; CREATE DATABASE IF NOT EXISTS zhaocaipos; CREATE TABLE IF NOT EXISTS zhaocaipos.articulo (ArticuloID VARCHAR(20) NOT NULL PRIMARY KEY)"
echo "LAN stand-in up: server 10.208.8.200:3307 in netns i8srv; run the program with: ip netns exec i8cli ..."
