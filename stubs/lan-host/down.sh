#!/bin/bash
# Stops the LAN stand-in of up.sh: its MariaDB (by pid file) and the namespaces i8cli / i8srv.
DIR=${1:-/tmp/i8lan}
[ -f "$DIR/mysqld.pid" ] && kill "$(cat "$DIR/mysqld.pid")" 2>/dev/null
sleep 1
ip netns del i8cli 2>/dev/null; ip netns del i8srv 2>/dev/null
true
