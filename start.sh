#!/bin/sh
# Starts GalvaZa (arguments passed on, e.g. /check) against the local update list in stubs/server,
# served on 127.0.0.1:8000. demo/ holds the served files and the registry (MONO_REGISTRY_PATH):
# the update settings and Demo App 1.0.0 as installed. Remove demo/ to start again from 1.0.0.
set -e
cd "$(dirname "$0")"
dotnet build Quarinix.sln -v q -nologo >/dev/null
demo=$PWD/demo
mkdir -p "$demo/www"
cp stubs/server/* stubs/DemoSetup/bin/Debug/net48/DemoSetup.exe "$demo/www/"
value() { printf '<value name="%s" type="string">%s</value>\n' "$1" "$2"; }
key() { mkdir -p "$demo/registry/LocalMachine/$1"; { echo '<values>'; shift; while [ $# -gt 1 ]; do value "$1" "$2"; shift 2; done; echo '</values>'; } > "$demo/registry/LocalMachine/$1/values.xml"; }
if [ ! -d "$demo/registry" ]; then
  key software/quarinix/gxautoupdate UpdateUrl http://127.0.0.1:8000/updates.xml UpdateListName updates.xml
  key "software/classes/installer/upgradecodes/{6f1c3a52-3d0e-4b7a-9c1e-2a5d8e4f7b10}" "{c2d4e6f8-1a3b-4c5d-8e9f-0a1b2c3d4e5f}" ""
  key "software/microsoft/windows/currentversion/uninstall/{c2d4e6f8-1a3b-4c5d-8e9f-0a1b2c3d4e5f}" DisplayName "Demo App" DisplayVersion 1.0.0
fi
python3 -m http.server 8000 --bind 127.0.0.1 --directory "$demo/www" >/dev/null 2>&1 &
server=$!
trap 'kill $server' EXIT
sleep 1
status=0
MONO_IOMAP=all MONO_REGISTRY_PATH="$demo/registry" xvfb-run -a mono GalvaZa/bin/Debug/net48/GalvaZa.exe "$@" || status=$?
echo "GalvaZa exit code: $status"
exit $status
