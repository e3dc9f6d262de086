#!/usr/bin/env bash
# Builds the native stand-ins (stubs/ffcore, stubs/ec115) into the folders the program's loaders search.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
for lib in ffcore ec115; do
  if [ -x "$here/$lib/build.sh" ]; then "$here/$lib/build.sh"; fi
done
