#!/usr/bin/env bash
# bash run.sh test            installs what is missing, builds, runs the tests under mono in Xvfb
# bash run.sh start [ARGS]    builds and starts the program with ARGS, and the stand-ins that mode needs
# bash run.sh set NAME VALUE  sets one of the program's settings in Mono's registry under $HOME
set -euo pipefail
cd "$(dirname "$0")"
top=$PWD
export MONO_IOMAP=all

install() {
    # mono-devel brings the facades (System.Runtime) that the test runner needs.
    local packages="mono-runtime libmono-system-windows-forms4.0-cil mono-devel xvfb"
    if ! dpkg -s $packages >/dev/null 2>&1; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages
    fi
    dotnet build -nologo -v q tests/MasterList.Tests/MasterList.Tests.csproj
}

setting() {
    python3 - "$@" <<'PY'
import os, sys
import xml.etree.ElementTree as ET
folder = os.path.expanduser("~/.mono/registry/CurrentUser/software/mastergsalist")
os.makedirs(folder, exist_ok=True)
path = os.path.join(folder, "values.xml")
root = ET.parse(path).getroot() if os.path.exists(path) else ET.Element("values")
for old in [v for v in root if v.get("name") == sys.argv[1]]:
    root.remove(old)
ET.SubElement(root, "value", name=sys.argv[1], type="string").text = sys.argv[2]
ET.ElementTree(root).write(path)
PY
}

display() {
    if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a "$@"; fi
}

case "${1:-}" in
test)
    install
    runner=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
    status=0
    HOME=$(mktemp -d) display mono "$runner" tests/MasterList.Tests/bin/Debug/net48/MasterList.Tests.dll | tee /tmp/masterlist-tests.log || status=$?
    awk '/Total: /{gsub(",", ""); print "tests: " ($3 - $5 - $7 - $9) " passed, " ($5 + $7) " failed"}' /tmp/masterlist-tests.log
    exit $status
    ;;
start)
    shift
    install
    exe=$top/src/bin/Debug/net48/MasterList.exe
    trap 'kill $(jobs -p) 2>/dev/null' EXIT
    if [ "${1:-}" = buddy ]; then
        python3 stubs/gsa.py "${GSA_DATA:-stubs/servers.json}" 28900 &
        setting master 127.0.0.1:28900
        if [ "${2:-}" = discordrp ]; then
            export XDG_RUNTIME_DIR=${XDG_RUNTIME_DIR:-$(mktemp -d)}
            python3 stubs/discord.py &
        fi
    elif [ $# -eq 0 ]; then
        python3 stubs/updates.py "${UPDATE_LIST:-stubs/UpdateDB.MLU}" "$exe" 8080 &
        export http_proxy=http://127.0.0.1:8080
    fi
    sleep 1
    display mono "$exe" "$@"
    ;;
set)
    setting "$2" "$3"
    ;;
*)
    sed -n '2,4p' "$0"
    exit 2
    ;;
esac
