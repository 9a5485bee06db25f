#!/bin/bash
# Builds the program and runs its tests: installs what they need, starts MariaDB and CUPS.
set -e
ROOT=$(cd "$(dirname "$0")/.." && pwd)
cd "$ROOT"
bash scripts/install.sh
bash scripts/services.sh
export MONO_IOMAP=all MONO_CONFIG=$ROOT/.data/mono.config
xvfb-run -a -s "-screen 0 1600x900x24" dotnet test tests/FenlaLor.Tests --nologo 2>&1 | tee "$ROOT/.data/test.log"
rc=${PIPESTATUS[0]}
# the plain closing line: "tests: N passed, N failed"
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+), Skipped: +([0-9]+).*/tests: \2 passed, \1 failed, \3 skipped/p' "$ROOT/.data/test.log" | tail -1
exit $rc
