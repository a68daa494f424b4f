#!/usr/bin/env bash
# Builds the mod, the stand-ins and the tests once, then runs each test class in a process of its own:
# the mod's modules keep static state for a whole game session, as in the game, so classes don't share one.
set -uo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
proj=tests/OnTheBlock.Tests/OnTheBlock.Tests.csproj
dotnet build "$proj" -v q -nologo || exit 1
passed=0; failed=0
for class in $(grep -ho 'public class [A-Za-z0-9_]*Tests\b' tests/OnTheBlock.Tests/*.cs | awk '{print $3}' | sort -u); do
  out=$(dotnet test "$proj" --no-build --filter "FullyQualifiedName~OnTheBlock.Tests.$class" 2>&1)
  echo "$out" | grep -E '^\s+Failed |Error Message|^\s+(Assert|Expected|Actual)|Passed!|Failed!' | sed "s/^/[$class] /"
  p=$(echo "$out" | grep -oE 'Passed: +[0-9]+' | grep -oE '[0-9]+' | tail -1); f=$(echo "$out" | grep -oE 'Failed: +[0-9]+' | grep -oE '[0-9]+' | tail -1)
  if [ -z "$p" ]; then failed=$((failed + 1)); echo "[$class] did not run"; continue; fi
  passed=$((passed + p)); failed=$((failed + ${f:-0}))
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$passed" -gt 0 ]
