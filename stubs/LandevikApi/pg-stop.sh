#!/usr/bin/env bash
# Stops the cluster started by pg-start.sh (PGROOT) and removes its folder.
set -euo pipefail
: "${PGROOT:?}"
runuser -u postgres -- /usr/lib/postgresql/15/bin/pg_ctl -D "$PGROOT/data" -m fast -w stop >/dev/null
rm -rf "$PGROOT"
