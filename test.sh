#!/usr/bin/env bash
# Installs Azurite when missing, starts its Blob service, runs the tests against it and stops it.
set -u
cd "$(dirname "$0")"
azurite=.azurite/node_modules/.bin/azurite-blob
[ -x "$azurite" ] || npm install --prefix .azurite --no-save azurite@3.37.0 || exit 1
"$azurite" --inMemoryPersistence --blobHost 127.0.0.1 --blobPort 10000 > /dev/null &
pid=$!
for _ in $(seq 60); do
  (exec 3<> /dev/tcp/127.0.0.1/10000) 2> /dev/null && break
  sleep 0.5
done
dotnet build example && dotnet test tests
status=$?
kill "$pid"
exit "$status"
