#!/usr/bin/env bash
# Stand-in for the MeldaTix update server (not this project's): builds the stand-in app (stubs/MeldaTix),
# packs it into app.zip (split mode: also runtime.zip), writes manifest.json with each zip's SHA-256 and
# size, signs it with a key pair made for this run, and serves out/ on 127.0.0.1 in the foreground.
# The public key is written to out/public.pem; the private key never lies under out/.
# Usage: serve.sh VERSION [legacy|split] [PORT]
set -euo pipefail
version=${1:?usage: serve.sh VERSION [legacy|split] [PORT]}
mode=${2:-legacy}
port=${3:-8765}
here=$(cd "$(dirname "$0")" && pwd)
out=$here/out
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT

rm -rf "$out" && mkdir -p "$out"
dotnet build "$here/../MeldaTix" -c Release -o "$work/app" -nologo -v q -p:Version="$version" >&2
(cd "$work/app" && python3 -m zipfile -c "$out/app.zip" *)

sha() { sha256sum "$out/$1" | cut -d' ' -f1; }
size() { stat -c %s "$out/$1"; }
package() { # file version
  printf '{ "Url": "%s", "Sha256": "%s", "Size": %s, "Version": "%s" }' "$1" "$(sha "$1")" "$(size "$1")" "$2"
}

if [ "$mode" = split ]; then
  mkdir -p "$work/runtime/runtime" && echo "runtime 1" > "$work/runtime/runtime/runtime.txt"
  (cd "$work/runtime" && python3 -m zipfile -c "$out/runtime.zip" runtime)
  printf '{ "Version": "%s", "Notes": "stand-in %s", "App": %s, "Runtime": %s }\n' "$version" "$mode" \
    "$(package app.zip "$version")" "$(package runtime.zip 1)" > "$out/manifest.json"
elif [ "$mode" = legacy ]; then
  printf '{ "Version": "%s", "Notes": "stand-in %s", "PayloadUrl": "app.zip", "PayloadSha256": "%s", "PayloadSize": %s }\n' \
    "$version" "$mode" "$(sha app.zip)" "$(size app.zip)" > "$out/manifest.json"
else
  echo "mode must be legacy or split" >&2; exit 2
fi

openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$work/private.pem" 2>/dev/null
openssl pkey -in "$work/private.pem" -pubout -out "$out/public.pem"
openssl dgst -sha256 -sign "$work/private.pem" "$out/manifest.json" | base64 -w0 > "$out/manifest.json.sig"
rm -rf "$work"

echo "serving $mode $version on http://127.0.0.1:$port/ (key: $out/public.pem)" >&2
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$out"
