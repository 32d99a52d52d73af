#!/usr/bin/env bash
# Starts a throwaway PostgreSQL 15 cluster (as the postgres user, through runuser) in a temporary folder on a loopback port.
# Prints the exports to use: eval "$(bash stubs/LandevikApi/pg-start.sh)"
set -euo pipefail
PGBIN=/usr/lib/postgresql/15/bin
PGPORT=${PGPORT:-$(python3 -c "import socket; s = socket.socket(); s.bind(('127.0.0.1', 0)); print(s.getsockname()[1])")}
PGROOT=$(mktemp -d /tmp/landevik-pg.XXXXXX)
chown postgres:postgres "$PGROOT"
chmod 700 "$PGROOT"
as_pg() { runuser -u postgres -- "$@"; }
as_pg "$PGBIN/initdb" -D "$PGROOT/data" -U postgres -A trust -E UTF8 --locale=C.UTF-8 >"$PGROOT/initdb.log"
as_pg "$PGBIN/pg_ctl" -D "$PGROOT/data" -l "$PGROOT/server.log" -w -t 30 \
  -o "-p $PGPORT -k $PGROOT -c listen_addresses=127.0.0.1 -c fsync=off -c max_connections=300 -c TimeZone=Europe/Paris -c DateStyle=ISO,DMY" start >/dev/null
echo "export PGROOT=$PGROOT PGHOST=$PGROOT PGPORT=$PGPORT PGUSER=postgres"
