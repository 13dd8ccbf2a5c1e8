#!/usr/bin/env bash
# Builds the plug-in, the stand-ins, the example and the tests, then runs the tests under Mono.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build MicrosoftDynamicsConnector.sln -nologo -v q -clp:ErrorsOnly || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mono "$runner" tests/bin/Debug/net48/MicrosoftDynamicsConnector.Tests.dll -noshadow | tee /tmp/xunit-$$.log
status=${PIPESTATUS[0]}
# The plain closing line: N passed, N failed.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/xunit-$$.log | tail -1 |
    awk '{ printf "%d passed, %d failed, %d skipped\n", $1-$2-$3-$4, $2+$3, $4 }'
rm -f /tmp/xunit-$$.log
exit $status
