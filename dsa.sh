#!/usr/bin/env bash
# Builds DSA and runs it on this machine with the stand-ins of stubs/:
#   ./dsa.sh start   build, bind the REST certificate, start the Download Center stand-in and the service
#   ./dsa.sh stop    stop both, by process id
#   ./dsa.sh restart stop and start the service alone, with its settings as installed
#   ./dsa.sh test    start, run the tests (dotnet test DSA.sln), stop
# Everything the run writes goes under .run/ (service files, log, downloads, Mono registry, certificates).
set -euo pipefail
ROOT="$(cd "$(dirname "$0")" && pwd)"
RUN="$ROOT/.run"
SERVICE_DIR="$RUN/service"
DC_PORT="${DSA_DC_PORT:-38080}"

export DSA_RUN="$RUN"
export DSA_PROXY="http://127.0.0.1:$DC_PORT"
export DSA_DEVICE_LIST="$ROOT/stubs/native/devices.txt"
export DSA_LOG="$RUN/tmp/IntelDLM/debugFile.log"
export MONO_REGISTRY_PATH="$RUN/registry"
export XDG_DOWNLOAD_DIR="$RUN/Downloads"

# The password of the REST certificate, derived as DSARestService.RestHttpListener derives it
rest_certificate_password() {
    python3 - <<'PY'
import hashlib
seed, data = 193697900, []
for _ in range(30):
    seed = (1664525 * seed + 1013904223) % 4294967296
    while seed % 127 < 32:
        seed = (1664525 * seed + 1013904223) % 4294967296
    data.append(seed % 127)
print(hashlib.sha512(bytes(data)).digest()[0:30:2].hex().upper())
PY
}

setting() {
    sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" "$ROOT/DSAService/app.config"
}

# The authority of the Download Center stand-in and its certificate for Intel's hosts
issue_certificates() {
    # Each authority gets its own name: Mono keeps trusted authorities by the hash of their name
    local dir="$RUN/certs"
    mkdir -p "$dir"
    if [ ! -f "$dir/intel.crt" ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=DSA stand-in authority $(date +%s%N)" \
            -keyout "$dir/ca.key" -out "$dir/ca.crt" 2>/dev/null
        openssl req -newkey rsa:2048 -nodes -subj "/CN=downloadcenter.intel.com" \
            -keyout "$dir/intel.key" -out "$dir/intel.csr" 2>/dev/null
        printf 'subjectAltName=DNS:*.intel.com,DNS:downloadcenter.intel.com,DNS:downloadmirror.intel.com,DNS:downloadcenteradmin.intel.com\n' > "$dir/san.ext"
        openssl x509 -req -in "$dir/intel.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" -CAcreateserial \
            -days 3650 -extfile "$dir/san.ext" -out "$dir/intel.crt" 2>/dev/null
    fi
    cert-sync --quiet --user "$dir/ca.crt"
}

# What installing DSA does on Windows, in Mono's terms: the REST certificate bound to the REST
# ports (httpcfg, the counterpart of HTTP.SYS's binding) and the LocalMachine TrustedPeople store
install_machine() {
    local password port
    password="$(rest_certificate_password)"
    for port in $(seq "$(setting RestListenerPortRangeStart)" "$(setting RestListenerPortRangeEnd)"); do
        httpcfg -del -port "$port" >/dev/null 2>&1 || true
        httpcfg -add -port "$port" -p12 "$ROOT/DSARestService/src/Resources/data.pfx" -pwd "$password" >/dev/null
    done
    mkdir -p /usr/share/.mono/certs/TrustedPeople
    # The board of this machine, where Windows keeps it (Mono emulates the registry in MONO_REGISTRY_PATH)
    mkdir -p "$MONO_REGISTRY_PATH/LocalMachine/hardware/description/system/bios"
    printf '<values><value name="BaseBoardProduct" type="string">DZ77GA-70K</value></values>' \
        > "$MONO_REGISTRY_PATH/LocalMachine/hardware/description/system/bios/values.xml"
}

start() {
    dotnet build "$ROOT/DSA.sln" -nologo -v quiet
    mkdir -p "$RUN/tmp" "$XDG_DOWNLOAD_DIR"
    issue_certificates
    install_machine

    rm -rf "$SERVICE_DIR"
    cp -r "$ROOT/DSAService/bin/Debug/net48" "$SERVICE_DIR"
    make -s -C "$ROOT/stubs/native" OUT="$SERVICE_DIR"

    python3 "$ROOT/stubs/DownloadCenter/downloadcenter.py" --port "$DC_PORT" \
        --installer "$ROOT/stubs/Installer/bin/Debug/net48/setup.exe" \
        --cert "$RUN/certs/intel.crt" --key "$RUN/certs/intel.key" --rate 1048576 > "$RUN/downloadcenter.log" 2>&1 &
    echo $! > "$RUN/downloadcenter.pid"

    start_service
}

start_service() {
    cp "$ROOT/DSAService/app.config" "$SERVICE_DIR/DSAService.exe.config"
    rm -f "$DSA_LOG"
    (cd "$SERVICE_DIR" && TMPDIR="$RUN/tmp" http_proxy="$DSA_PROXY" \
        mono-service -l:"$RUN/service.pid" -d:"$SERVICE_DIR" -m:DSAService DSAService.exe)
    for _ in $(seq 60); do
        grep -q "Successful startup\|OnStart Exception" "$DSA_LOG" 2>/dev/null && break
        sleep 0.5
    done
    grep "WCF service started\|Started listening\|REST service started\|Auto-scan started\|OnStart Exception" "$DSA_LOG" || true
    grep -q "Successful startup" "$DSA_LOG"
}

# Stops the processes named, by the process ids that their start wrote
stop_processes() {
    local name pid
    for name in "$@"; do
        if [ -f "$RUN/$name.pid" ]; then
            pid="$(cat "$RUN/$name.pid")"
            kill "$pid" 2>/dev/null || true
            for _ in $(seq 20); do kill -0 "$pid" 2>/dev/null || break; sleep 0.5; done
            rm -f "$RUN/$name.pid"
        fi
    done
}

stop() {
    stop_processes service downloadcenter
}

case "${1:-}" in
    start) start ;;
    stop) stop ;;
    restart) stop_processes service; start_service ;;
    test)
        trap stop EXIT
        start
        make -s -C "$ROOT/stubs/native" OUT="$ROOT/tests/DSA.Tests/bin/Debug/net48"
        dotnet test "$ROOT/DSA.sln" --no-build
        ;;
    *) echo "usage: $0 start|stop|restart|test" >&2; exit 2 ;;
esac
