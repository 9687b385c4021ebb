#!/usr/bin/env bash
# Tests of the adapter service's jobs. Each case starts the real service with stubs/start.sh in a new
# folder, reads its event log and the adapter's log, and stops it. Patterns are bash globs.
set -uf
cd "$(dirname "$0")/.."
dotnet build -nologo -v q || exit 1
tmp=$(mktemp -d)
trap 'pkill -9 -f "$tmp/"; rm -rf "$tmp"' EXIT
log=install/adapter/bin/AppScanAdapter.log

fail() { echo "  $*"; exit 1; }

# entries DIR: the service's event log, an entry a line: its type (4 Information, 1 Error) and message
entries() {
    local f
    for f in $(ls "$1/eventlog/Application" 2>/dev/null | grep '\.log$' | sort -n); do
        f=$1/eventlog/Application/$f
        echo "$(sed -n 's/^EntryType: //p' "$f") $(sed -n '7,$p' "$f" | tr -d '\0')"
    done
}

# has LINES PATTERN: some line of LINES matches PATTERN
has() {
    local line
    while IFS= read -r line; do [[ $line == $2 ]] && return 0; done <<<"$1"
    return 1
}

# wait_for DIR PATTERN SECONDS: waits until an entry matches PATTERN
wait_for() {
    local i
    for ((i = 0; i < $3 * 5; i++)); do
        has "$(entries "$1")" "$2" && return 0
        sleep 0.2
    done
    fail "no entry matches '$2' after $3 s"
}

# in_order DIR FIRST PATTERN...: the entries from number FIRST on match the patterns in turn
in_order() {
    local n=$2 lines p
    mapfile -t lines < <(entries "$1")
    shift 2
    for p; do
        [[ ${lines[n - 1]-} == $p ]] || fail "entry $n is '${lines[n - 1]-}', not '$p'"
        n=$((n + 1))
    done
}

start() { bash stubs/start.sh "$1" && wait_for "$1" '4 Launched Adapter Process: *' 30; }

# launched DIR: the pid of the adapter that the service last launched
launched() { entries "$1" | sed -n 's/^4 Launched Adapter Process: //p' | tail -n 1; }

# stop DIR: stops the service and waits until it is gone
stop() {
    local service i
    service=$(cat "$1/service.lock")
    kill "$service"
    for ((i = 0; i < 450; i++)); do
        kill -0 "$service" 2>/dev/null || return 0
        sleep 0.2
    done
    fail "service $service still runs 90 s after the stop"
}

gone() { ! kill -0 "$1" 2>/dev/null || fail "adapter $1 still runs"; }

classpath='-classpath ".\\adapter.jar;.\\support.jar;"'

test_start() {
    local dir=$tmp/start pid
    start "$dir"
    in_order "$dir" 1 '4 *Adapter started.' \
        "4 Using JRE located at $dir/install"'\\server\\win32\\ibm-java2-i386-50\\jre\\bin\\java.exe' \
        "4 Launching Adapter with params: *$classpath *-useConnectionFile" '4 Launched Adapter Process: *'
    pid=$(launched "$dir")
    kill -0 "$pid" || fail "adapter $pid is not running"
    # Mono splits the arguments as a shell would, so the quotes of the class path are gone.
    has "$(cat "$dir/$log")" "$pid *${classpath//\"/} *-useConnectionFile" || fail "no adapter line for $pid"
}

test_stop() {
    local dir=$tmp/start pid
    pid=$(launched "$dir")
    stop "$dir"
    in_order "$dir" 5 '4 *Adapter stopped.' "4 Stopping Adapter Process: $pid" '4 Using JRE located at *' \
        "4 Launching Adapter with params: *$classpath *-stop"
    gone "$pid"
    has "$(cat "$dir/$log")" "$pid stopped" || fail "no stopped line for adapter $pid"
}

test_watch() {
    local dir=$tmp/watch
    start "$dir"
    kill "$(launched "$dir")"
    wait_for "$dir" '1 Adapter has terminated abnormally.  Check *Exit Code=143' 15
    stop "$dir"
}

test_failed_start() {
    local dir=$tmp/failed n
    start "$dir"
    stop "$dir"
    rm "$dir/install/adapter/bin/jars.txt"
    bash stubs/start.sh "$dir"
    wait_for "$dir" '1 *jars.txt*' 30
    kill -0 "$(cat "$dir/service.lock")" || fail "the service did not stay up"
    n=$(entries "$dir" | wc -l)
    stop "$dir"
    has "$(entries "$dir" | tail -n +$((n + 1)))" '1 *' || fail "the stop logged no error"
}

test_kill() {
    local dir=$tmp/kill pid
    start "$dir"
    pid=$(launched "$dir")
    kill -STOP "$pid"
    SECONDS=0
    stop "$dir"
    ((SECONDS >= 25)) || fail "the service stopped after $SECONDS s without waiting for the adapter"
    gone "$pid"
    ! has "$(cat "$dir/$log")" "$pid stopped" || fail "adapter $pid saw the stop"
}

passed=0 failed=0
for case in test_start test_stop test_watch test_failed_start test_kill; do
    if ($case); then
        passed=$((passed + 1))
        echo "ok $case"
    else
        failed=$((failed + 1))
        echo "FAILED $case"
    fi
done
echo "$passed passed, $failed failed"
((failed == 0))
