#!/usr/bin/env bash
# STAND-IN for the maker's release server: writes a feed folder, feed.json beside the files it
# names, that --feed takes as a path, or that a plain static server on 127.0.0.1 serves
# (python3 -m http.server -b 127.0.0.1 -d DIR 8080, then --feed http://127.0.0.1:8080/feed.json
# --allow-http). The app's installer is the stand-in StandInApp.cs, signed with a test
# certificate (stubs/cert: a test root, our signer and another signer under it); the layer is
# stubs/layer zipped. Sizes and hashes are the files' own.
#   bash stubs/make-feed.sh DIR [APP_VERSION [LAYER_VERSION]]
# SETUP_EXE and SETUP_VERSION, when set, add a `setup` entry offering that OctopusSetup.exe.
# The test root is trusted once per machine, as .ci/run does:
#   certmgr -add -c -m Trust stubs/cert/test-root.cer
set -eu
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"
out=$(cd "$1" && pwd)
app=${2:-1.0.0}
layer=${3:-1.0}
build=$here/build
mkdir -p "$build"

[ "$build/StandInApp.exe" -nt "$here/StandInApp.cs" ] || mcs -nologo -out:"$build/StandInApp.exe" "$here/StandInApp.cs"

installer=Octopus-$app-win-x64.exe
rm -f "$out/$installer"
osslsigncode sign -certs "$here/cert/signer.pem" -key "$here/cert/signer.key" -h sha256 \
  -in "$build/StandInApp.exe" -out "$out/$installer" >/dev/null

zip=octopus-layer-$layer.zip
rm -rf "$build/layer" "$out/$zip"
cp -r "$here/layer" "$build/layer"
sed -i '0,/"version": "[^"]*"/s//"version": "'"$layer"'"/' "$build/layer/manifest.json"
(cd "$build/layer" && zip -qrX "$out/$zip" .)

entry() { # name version file [extra]
  printf '"%s": { "version": "%s", "url": "%s", "size": %s, "sha256": "%s"%s }' \
    "$1" "$2" "$(basename "$3")" "$(stat -c %s "$3")" "$(sha256sum "$3" | cut -d' ' -f1)" "${4:-}"
}
{
  echo '{ "domain": "octopus.test",'
  echo "  $(entry app "$app" "$out/$installer" ', "signer": "Octopus Test Signing"'),"
  if [ -n "${SETUP_EXE:-}" ]; then
    cp "$SETUP_EXE" "$out/OctopusSetup-${SETUP_VERSION}.exe"
    echo "  $(entry setup "$SETUP_VERSION" "$out/OctopusSetup-${SETUP_VERSION}.exe"),"
  fi
  echo "  $(entry layer "$layer" "$out/$zip") }"
} > "$out/feed.json"
echo "$out/feed.json"
