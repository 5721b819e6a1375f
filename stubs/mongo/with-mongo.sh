#!/usr/bin/env bash
# Runs a command against a MongoDB server on this machine's loopback (port MONGO_PORT, 27017 when
# unset): starts the stand-in (start.js) when nothing listens there, and stops only what it started.
set -u
port=${MONGO_PORT:-27017}
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }
if ! listening; then
  MONGO_PORT=$port node "$(dirname "$0")/start.js" &
  started=$!
  trap 'kill $started; wait $started' EXIT
  for _ in $(seq 100); do listening && break; sleep 0.1; done
fi
export MONGO_URL=${MONGO_URL:-mongodb://127.0.0.1:$port/?serverSelectionTimeoutMS=5000}
"$@"
