#!/usr/bin/env bash
# Starts the stand-ins and the kiosk (under Xvfb when no DISPLAY is set). The page's calls are typed on this
# terminal, e.g. TelriRixJSObj.ShowTest() ; the kiosk prints "page -> …" and "page <- …".
set -u
cd "$(dirname "$0")"
root=$PWD
source ./env.sh
need_packages || exit 1
[ -f 001_SoldaTro/bin/Debug/net48/SoldaTro.exe ] || build_all || exit 1
run=$root/.run/kiosk
mkdir -p "$run"/data/{log,old_log,upload,old_upload,download,old_download} # the installed kiosk's data folders (App.config)
cp -r 001_SoldaTro/bin/Debug/net48/. "$run/"
[ -f stubs/native/build.sh ] && bash stubs/native/build.sh "$run"
export OCTOPUS_CARD_STATE=$run/octopus_card.txt # the readers' card, also read by the backend's Octopus API
start_standins "$root/.run"
trap stop_standins EXIT
cd "$run"
run_headless env LD_PRELOAD="$run/ptyshim.so" mono SoldaTro.exe # the shim lets Mono open the A8 pty
