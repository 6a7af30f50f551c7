#!/bin/sh
# Builds the native stand-ins into stubs/lib and writes the Windows version into Mono's registry.
set -e
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/lib"
for name in kernel32 msi rstrtmgr; do
    gcc -shared -fPIC -O2 -Wall -o "$here/lib/lib$name.so" "$here/native/$name.c"
done
"$here/windows-version.sh"
