#!/bin/sh
# Builds the ec115 stand-in (libec115.so) into the folder CryptoNativeLoader searches:
# <repo>/native/ec115/out/linux-x64/ by default, or into each folder given as an argument
# (e.g. a program's output folder: <AppBase>/native/ec115/out/linux-x64).
set -e
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "$here/../.." && pwd)
[ $# -gt 0 ] || set -- "$root/native/ec115/out/linux-x64"
for dir in "$@"; do
    mkdir -p "$dir"
    gcc -std=c11 -O2 -Wall -Wextra -fPIC -shared -fvisibility=hidden -o "$dir/libec115.so" "$here/ec115.c"
    echo "built $dir/libec115.so"
done
