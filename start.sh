#!/bin/bash
# Builds the program, then starts the SQL Server stand-in, the social API stand-in, fastcgi-mono-server4
# and nginx; Ctrl-C stops them all. A new database is made from the schema and the .sql files named on the
# command line; an existing one is opened as it is.
# BACKEND_DB names another database file (test.sh starts a fresh one).
set -e
cd "$(dirname "$0")"
ROOT="$PWD"
DB="${BACKEND_DB:-$ROOT/site/App_Data/backend.db}"
RUN="$(mktemp -d /tmp/backend-run.XXXXXX)"
SCRIPTS=()
for script in "$@"; do SCRIPTS+=("$(realpath "$script")"); done

dotnet build Backend.csproj -nologo -v q
dotnet build stubs/SqlServer/SqlServer.csproj -nologo -v q -o "$RUN/sqlserver"
dotnet build stubs/SocialApi/SocialApi.csproj -nologo -v q -o "$RUN/socialapi"

PIDS=()
stop()
{
    kill "${PIDS[@]}" 2>/dev/null || true
    wait 2>/dev/null || true
    rm -rf "$RUN"
}
trap stop EXIT
trap 'exit 0' INT TERM

mkdir -p "$(dirname "$DB")" site/chat
if [ -f "$DB" ]; then
    "$RUN/sqlserver/SqlServer" 14330 "$DB" &
else
    "$RUN/sqlserver/SqlServer" 14330 "$DB" "$ROOT/Database/schema.sql" "${SCRIPTS[@]}" &
fi
PIDS+=($!)
"$RUN/socialapi/SocialApi" "${SOCIAL_DATA:-$ROOT/tests/social.json}" --urls http://127.0.0.1:5081 > "$RUN/socialapi.log" 2>&1 &
PIDS+=($!)
fastcgi-mono-server4 /applications=/:"$ROOT/site/" /socket=tcp:127.0.0.1:9000 /loglevels=Standard > "$RUN/fastcgi.log" 2>&1 &
PIDS+=($!)
sed -e "s#@SITE@#$ROOT/site#g" -e "s#@RUN@#$RUN#g" nginx.conf > "$RUN/nginx.conf"
nginx -c "$RUN/nginx.conf" -p "$RUN" &
PIDS+=($!)

echo "Back end running at http://127.0.0.1:8080/ChatMonitoring.aspx (Ctrl-C stops it)"
wait
