#!/bin/sh
# Builds the ffcore stand-in (see ffcore_stub.c) into stubs/ffcore/out/libffcore.so.
# The program and the tests find it through FFCORE_NATIVE_PATH=<that file> (NativeLibraryLoader).
set -e
cd "$(dirname "$0")"
mkdir -p out
gcc -O2 -Wall -Wextra -shared -fPIC -pthread -o out/libffcore.so ffcore_stub.c -lm
echo "built $(pwd)/out/libffcore.so"
