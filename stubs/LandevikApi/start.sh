#!/usr/bin/env bash
# Starts a throwaway PostgreSQL with the database SQPX_DEMO (T-SQL helpers and schema, no data) and the API on 127.0.0.1:$APIPORT (5080).
# Extra arguments are API keys, key=role: each role is created (if missing) and granted the tables.
#   bash stubs/LandevikApi/start.sh demo-key=jdupont        Ctrl-C stops the API, then PostgreSQL.
set -euo pipefail
HERE=$(cd "$(dirname "$0")" && pwd)
APIPORT=${APIPORT:-5080} DB=SQPX_DEMO CONF=${CONFIGURATION:-Release}
dotnet build "$HERE/LandevikApi.csproj" -c "$CONF" -v q -nologo
eval "$(bash "$HERE/pg-start.sh")"
APIPID=
stop() { trap - EXIT INT TERM; [ -n "$APIPID" ] && kill "$APIPID" 2>/dev/null && wait "$APIPID" 2>/dev/null; bash "$HERE/pg-stop.sh"; }
trap stop EXIT; trap 'exit 130' INT TERM
createdb "$DB"
psql -X -q -v ON_ERROR_STOP=1 -d "$DB" -f "$HERE/tsql-compat.sql" -f "$HERE/schema.sql"
GRANT="GRANT SELECT, INSERT, UPDATE, DELETE ON ALL TABLES IN SCHEMA public TO"
KEYS=()
for kr in "$@"; do
  role=${kr#*=}
  createuser "$role" 2>/dev/null || true
  psql -X -q -d "$DB" -c "$GRANT \"$role\""
  KEYS+=("--Keys:$kr")
done
dotnet "$HERE/bin/$CONF/net10.0/LandevikApi.dll" --urls "http://127.0.0.1:$APIPORT" \
  --Db "Host=$PGHOST;Port=$PGPORT;Database=$DB" "${KEYS[@]}" & APIPID=$!
for _ in $(seq 100); do curl -fs "http://127.0.0.1:$APIPORT/ping" >/dev/null && break; sleep 0.1; done
cat <<MSG
API: http://127.0.0.1:$APIPORT   database $DB   PostgreSQL: PGHOST=$PGHOST PGPORT=$PGPORT PGUSER=postgres
Keys: ${*:-none}
To add a user and key, start again with key=role arguments:  bash stubs/LandevikApi/start.sh demo-key=jdupont
  for each, this script runs  createuser jdupont  and  psql -d $DB -c '$GRANT jdupont',
  and passes --Keys:demo-key=jdupont to the API; then PolyData("http://127.0.0.1:$APIPORT", "demo-key").
  Its Groups come from TIERS:  PGHOST=$PGHOST PGPORT=$PGPORT psql -U postgres -d $DB \\
    -c "INSERT INTO TIERS (DESIGNATION, UTILISATEUR_SEQUOIA, GROUPE_UTILISATEUR) VALUES ('jdupont', true, 'ATELIER')"
Ctrl-C stops the API, then PostgreSQL.
MSG
wait "$APIPID"
