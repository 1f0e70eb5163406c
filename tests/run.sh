#!/bin/bash
# Builds NVSlim and its tests, runs them under Mono with NUnit's console runner, and prints
# "N passed, N failed" from the results. Exits non-zero when the build or any test fails.
set -e
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build -nologo -v q tests/NVSlim.Tests.csproj
runner=$(ls -d ~/.nuget/packages/nunit.consolerunner/*/tools/nunit3-console.exe | tail -1)
set +e
xvfb-run -a mono "$runner" tests/bin/Debug/net48/NVSlim.Tests.dll --inprocess --noheader --result=tests/bin/TestResult.xml
code=$?
set -e
python3 - tests/bin/TestResult.xml <<'PY'
import sys, xml.etree.ElementTree as E
r = E.parse(sys.argv[1]).getroot()
print("%s passed, %s failed, %s skipped" % (r.get("passed"), r.get("failed"), r.get("skipped")))
PY
exit $code
