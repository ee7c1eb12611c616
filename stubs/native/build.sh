#!/usr/bin/env bash
# Builds the native stand-ins into OUTDIR: librwl.so libselect.so libocrl.so libTSCLIB.so libuser32.so libshell32.so ptyshim.so
set -e
out=${1:?usage: build.sh OUTDIR}
src=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$out"
build() { # name source [libs]
  [ "$out/$1" -nt "$src/$2" ] && [ "$out/$1" -nt "$src/card.h" ] && return 0
  gcc -shared -fPIC -O2 -o "$out/$1" "$src/$2" "${@:3}"
}
build librwl.so rwl.c
build libselect.so select.c
build libocrl.so ocrl.c
build libTSCLIB.so TSCLIB.c
build libuser32.so user32.c -lX11
build libshell32.so shell32.c
build ptyshim.so ptyshim.c -ldl
