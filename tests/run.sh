#!/usr/bin/env bash
# Builds everything, starts MariaDB if it is not running, loads the schema into a fresh test database,
# runs every xunit test project under Mono and prints "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build QuatefenBackEnd.slnx -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }

if ! mariadb-admin ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld 2>/dev/null
  (mysqld_safe --user=mysql --bind-address=127.0.0.1 >/dev/null 2>&1 &)
  for i in $(seq 1 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -e "DROP DATABASE IF EXISTS quatefen_test; CREATE DATABASE quatefen_test;
  CREATE USER IF NOT EXISTS 'quatefen'@'127.0.0.1' IDENTIFIED BY 'quatefen';
  CREATE USER IF NOT EXISTS 'quatefen'@'localhost' IDENTIFIED BY 'quatefen';
  GRANT ALL ON quatefen_test.* TO 'quatefen'@'127.0.0.1'; GRANT ALL ON quatefen_test.* TO 'quatefen'@'localhost';" \
  && mariadb quatefen_test < KHelperFunctions/schema/quatefen.sql || { echo "0 passed, 1 failed"; exit 1; }

runner=~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
rm -rf /tmp/quatefen-tests; mkdir -p /tmp/quatefen-tests
passed=0; failed=0; rc=0
for dll in tests/*/bin/Debug/net48/*.Tests.dll; do
  name=$(basename "$dll" .dll); out=/tmp/quatefen-tests/$name.xml; log=/tmp/quatefen-tests/$name.log
  mono "$runner" "$dll" -xml "$out" -noshadow -verbose >"$log" 2>&1 &
  pid=$!; waited=0; done_at=0
  # Mono may hang while unloading the test domain after the last test (a timer thread aborted mid-sort): once the
  # runner has said "Finished", give it 60 s to exit, then stop it and count from its log. At most 30 min a run.
  while kill -0 $pid 2>/dev/null; do
    sleep 1; waited=$((waited + 1))
    grep -q "Finished:    $name" "$log" && done_at=$((done_at + 1))
    if [ $done_at -gt 60 ] || [ $waited -gt 1800 ]; then kill -9 $pid 2>/dev/null; echo "($name: runner stopped after $waited s)"; fi
  done
  wait $pid; arc=$?
  grep -v "\[STARTING\]\|\[FINISHED\]" "$log"
  if [ -f "$out" ]; then
    p=$(grep -o '<assembly [^>]*' "$out" | grep -o ' passed="[0-9]*"' | grep -o '[0-9]*' | paste -sd+ | bc)
    f=$(grep -o '<assembly [^>]*' "$out" | grep -o ' failed="[0-9]*"' | grep -o '[0-9]*' | paste -sd+ | bc)
    e=$(grep -o '<assembly [^>]*' "$out" | grep -o ' errors="[0-9]*"' | grep -o '[0-9]*' | paste -sd+ | bc)
    passed=$((passed + ${p:-0})); failed=$((failed + ${f:-0} + ${e:-0}))
  elif grep -q "Finished:    $name" "$log"; then
    t=$(grep -c "\[FINISHED\]" "$log"); f=$(grep -c "\[FAIL\]" "$log")
    passed=$((passed + t - f)); failed=$((failed + f)); [ "$f" -eq 0 ] && arc=0
  else
    failed=$((failed + 1))
  fi
  [ "$arc" -eq 0 ] || rc=1
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$rc" -eq 0 ]
