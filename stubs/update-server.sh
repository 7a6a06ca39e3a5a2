#!/usr/bin/env bash
# Stand-in for the update server. It builds the stand-in application (stubs/JoyConnect) at VERSION,
# packs its assembly as JoyConnect.exe into joyconnect/JoyConnect.Installer.VERSION.x64.jca (and the
# same into joyconnect-testing/, the QA channel), writes joyconnect/manifest.json and
# joyconnect/manifest.canary.json (for CANARY_VERSION, VERSION by default) into update-server/
# (ignored by git) and serves that folder on 127.0.0.1:PORT (8080 by default).
# Usage: stubs/update-server.sh VERSION [PORT] [CANARY_VERSION]
set -euo pipefail
version=${1:?usage: stubs/update-server.sh VERSION [PORT] [CANARY_VERSION]}
port=${2:-8080}
canary=${3:-$version}
here=$(cd "$(dirname "$0")" && pwd)
root="$here/../update-server"
rm -rf "$root"
mkdir -p "$root/joyconnect" "$root/joyconnect-testing"

# Builds the application at $1, packs its archive and writes the manifest $2 that offers it.
publish() {
    local build="$root/build/$1" archive="JoyConnect.Installer.$1.x64.jca"
    dotnet build "$here/JoyConnect" -c Release -p:Version="$1" -o "$build" -nologo -v q >&2
    mkdir -p "$build/pack"
    cp "$build/JoyConnect.dll" "$build/pack/JoyConnect.exe"
    (cd "$build/pack" && python3 -m zipfile -c "$root/joyconnect/$archive" JoyConnect.exe)
    cp "$root/joyconnect/$archive" "$root/joyconnect-testing/$archive"
    cat > "$root/joyconnect/$2" <<JSON
{
  "application_version": "${1%%-*}",
  "informational_version": "$1",
  "archive_url": "http://127.0.0.1:$port/joyconnect/$archive"
}
JSON
}

publish "$version" manifest.json
publish "$canary" manifest.canary.json
echo "Serving version $version (canary $canary) on http://127.0.0.1:$port/joyconnect/manifest.json" >&2
exec python3 -m http.server --bind 127.0.0.1 --directory "$root" "$port"
