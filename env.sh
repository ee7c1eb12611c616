# Shared by test.sh and start.sh: the packages this machine needs, the build, and a display.
export MONO_IOMAP=all
need_packages() {
  local missing=()
  for p in mono-complete xvfb gcc libx11-dev mosquitto mosquitto-clients python3-pyftpdlib socat; do
    dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p")
  done
  [ ${#missing[@]} -eq 0 ] && return 0
  if [ "$(id -u)" != 0 ]; then echo "missing Debian packages: ${missing[*]}" >&2; return 1; fi
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
}
build_all() {
  dotnet build Kiosk.sln -c Debug -nologo -v q 2>&1 | grep -E "error|Build succeeded" | sort -u
  [ "${PIPESTATUS[0]}" -eq 0 ]
}
run_headless() {
  if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a -s "-screen 0 1280x1024x24" "$@"; fi
}
# The stand-ins the kiosk talks to; their pids go to $1/pids, the backend's requests to $1/requests.jsonl.
start_standins() {
  local dir=$1 root=$PWD
  mkdir -p "$dir"
  mono stubs/Backend/bin/Debug/net48/Backend.exe http://127.0.0.1:18080/ stubs/Backend/bin/Debug/net48/data.json "$dir/requests.jsonl" > "$dir/backend.log" 2>&1 &
  echo $! > "$dir/pids"
  for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/18080) 2>/dev/null && break; sleep 0.2; done
  # KPay: the MQTT broker and the terminal (the customer pays 5 s after a sale, the payment takes 3 s)
  printf 'listener 1883 127.0.0.1\nallow_anonymous true\n' > "$dir/mosquitto.conf"
  /usr/sbin/mosquitto -c "$dir/mosquitto.conf" > "$dir/mosquitto.log" 2>&1 &
  echo $! >> "$dir/pids"
  mono stubs/KPayTerminal/bin/Debug/net48/KPayTerminal.exe 127.0.0.1 1883 5 3 "$dir/kpay_receipts.txt" > "$dir/kpay.log" 2>&1 &
  echo $! >> "$dir/pids"
  for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/1883) 2>/dev/null && break; sleep 0.2; done
  # A8: the card terminal on a pty linked where the kiosk (run in $dir/kiosk) opens its A8Port "COM3"
  mkdir -p "$dir/kiosk"
  socat pty,raw,echo=0,link="$dir/kiosk/COM3" EXEC:"python3 $root/stubs/Terminal/terminal.py $root/stubs/Terminal/data.json" 2> "$dir/terminal.log" &
  echo $! >> "$dir/pids"
  for i in $(seq 50); do [ -e "$dir/kiosk/COM3" ] && break; sleep 0.1; done
  # Octopus files: the FTP server (upload/, log/, download/ with one reference file to fetch; A8RequestLog/ for the A8 logs)
  mkdir -p "$dir/ftp/upload" "$dir/ftp/log" "$dir/ftp/download" "$dir/ftp/A8RequestLog"
  [ -e "$dir/ftp/download/ACTIONLIST.DAT" ] || date +"ACTIONLIST %Y%m%d" > "$dir/ftp/download/ACTIONLIST.DAT"
  /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2121 -u Octopus001 -P octopus -d "$dir/ftp" -w > "$dir/ftp.log" 2>&1 &
  echo $! >> "$dir/pids"
  for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/2121) 2>/dev/null && break; sleep 0.2; done
  STANDIN_DIR=$dir
}
stop_standins() {
  [ -n "${STANDIN_DIR:-}" ] && [ -f "$STANDIN_DIR/pids" ] && kill $(cat "$STANDIN_DIR/pids") 2>/dev/null
}
