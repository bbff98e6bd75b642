#!/bin/bash
# Builds the server, its tools and the tests, then runs the tests under Mono.
set -e -o pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build tests/Tests.csproj -nologo -v q
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe tests/bin/Tests.dll -parallel none -noshadow | tee /tmp/xunit.out
# the closing line in the plain form: N passed, N failed
awk '/Total:/ { gsub(",", ""); t=$3; f=$7; s=$9 } END { if (t != "") print (t-f-s) " passed, " f " failed, " s " skipped" }' /tmp/xunit.out
