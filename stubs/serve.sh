# Sourced by each stubs/*/start.sh (no stand-in itself): the two steps every start script takes.
# up PORT LOG CMD...: runs CMD in the background unless 127.0.0.1:PORT already answers, then waits for it.
up() {
  local port=$1 log=$2; shift 2
  (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && return 0
  nohup "$@" >"$log" 2>&1 &
  for i in $(seq 20); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && return 0; sleep 0.2; done
}
# ini KEY VALUE: appends KEY=VALUE to the file $INI unless the key is there already (nothing without $INI).
ini() {
  [ -n "$INI" ] || return 0
  touch "$INI"; [ -n "$(tail -c1 "$INI")" ] && echo >> "$INI"
  grep -q "^$1=" "$INI" || echo "$1=$2" >> "$INI"
}
