#!/usr/bin/env bash
# Builds every part and runs the tests under Mono; ends with "N passed, N failed".
set -u
cd "$(dirname "$0")"
source ./env.sh
need_packages || exit 1
build_all || { echo "0 passed, 1 failed"; exit 1; }
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
mkdir -p .run
bash stubs/native/build.sh tests/bin/Debug/net48 || { echo "0 passed, 1 failed"; exit 1; }
rm -f .run/results.xml
( cd tests/bin/Debug/net48 && run_headless env LD_PRELOAD=$PWD/ptyshim.so mono "$runner" Tests.dll -noshadow -parallel none -xml ../../../../.run/results.xml )
rc=$?
python3 - <<'PY'
import xml.etree.ElementTree as ET
try:
    a = ET.parse('.run/results.xml').getroot().find('assembly')
    t, f, e = int(a.get('total')), int(a.get('failed')), int(a.get('errors', 0))
    print(f"{t - f - int(a.get('skipped'))} passed, {f + e} failed")
except Exception as ex:
    print("0 passed, 1 failed")
PY
[ $rc -eq 0 ] && [ -s .run/results.xml ]
