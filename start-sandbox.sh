#!/usr/bin/env bash
# Starts the setup in its test mode on a sandbox of fake folders (hosts file, local app data,
# desktop, one fake drive with three game folders), with the address server's stand-in
# publishing 203.0.113.7 on 127.0.0.1. Extra options go to the setup, e.g. --undo.
set -e
cd "$(dirname "$0")"
dotnet build src -nologo -v q >/dev/null
dotnet build stubs/address-server -nologo -v q >/dev/null
sb=${SANDBOX:-/tmp/mxo-sandbox}
port=${PORT:-18080}
mkdir -p "$sb/etc" "$sb/localappdata" "$sb/desktop" "$sb/drive/Documents/matrix notes"
[ -f "$sb/etc/hosts" ] || printf '# hosts\r\n127.0.0.1 localhost\r\n' > "$sb/etc/hosts"
for g in "Games/The Matrix Online" "Desktop/MxO Revived" "Program Files (x86)/Sony Online Entertainment/Matrix ReJacked"; do
    mkdir -p "$sb/drive/$g"
    for f in launcher.exe client.dll; do [ -f "$sb/drive/$g/$f" ] || echo "$f" > "$sb/drive/$g/$f"; done
done
touch "$sb/drive/Desktop/MxO Revived/mxo-revived.txt" "$sb/drive/Program Files (x86)/Sony Online Entertainment/Matrix ReJacked/rejacked.ini"
rm -f "$sb/server-key.xml"
mono stubs/address-server/bin/Debug/net48/address-server.exe "$sb/server-key.xml" "$port" 203.0.113.7 &
server=$!
trap 'kill $server' EXIT
while [ ! -s "$sb/server-key.xml" ]; do sleep 0.2; done
mono src/bin/Debug/net48/LanveTro-Setup.exe --test-hosts "$sb/etc/hosts" --test-localappdata "$sb/localappdata" \
    --test-desktop "$sb/desktop" --test-roots "$sb/drive" \
    --test-server-url "http://127.0.0.1:$port/" --test-server-pubkey "$sb/server-key.xml" "$@"
