#!/bin/bash
# Builds, starts a fresh copy of the program on the test data (tests/data.sql, tests/social.json),
# runs the tests against it, stops it, and ends with the line "N passed, N failed".
cd "$(dirname "$0")"
WORK="$(mktemp -d /tmp/backend-test.XXXXXX)"
rm -f site/chat/*.xml
BACKEND_DB="$WORK/test.db" SOCIAL_DATA=tests/social.json ./start.sh tests/data.sql > "$WORK/start.log" 2>&1 &
START=$!
for i in $(seq 1 300); do
    if curl -s -o /dev/null -m 60 -f http://127.0.0.1:8080/test.aspx; then break; fi
    if ! kill -0 $START 2>/dev/null; then cat "$WORK/start.log"; echo "0 passed, 1 failed"; exit 1; fi
    sleep 1
done
dotnet test tests/Backend.Tests.csproj -nologo 2>&1 | tee "$WORK/test.log"
kill $START
wait $START
SUMMARY="$(grep -E "(Passed|Failed)! +- Failed:" "$WORK/test.log" | tail -1)"
FAILED="$(echo "$SUMMARY" | sed -n 's/.*Failed: *\([0-9]*\).*/\1/p')"
PASSED="$(echo "$SUMMARY" | sed -n 's/.*Passed: *\([0-9]*\).*/\1/p')"
if [ -z "$SUMMARY" ]; then FAILED=1; PASSED=0; fi
echo "${PASSED} passed, ${FAILED} failed"
[ "$FAILED" = 0 ]
