#!/usr/bin/env bash
# Runs a command with a throwaway PostgreSQL started for it (PGHOST/PGPORT/PGUSER exported), then stops it.
# Usage, from the root of the checkout: bash stubs/LandevikApi/with-postgres.sh dotnet test Enterprise.slnx
set -euo pipefail
HERE=$(cd "$(dirname "$0")" && pwd)
eval "$(bash "$HERE/pg-start.sh")"
trap 'bash "$HERE/pg-stop.sh"' EXIT
"$@"
