#!/usr/bin/env bash
# Runs the built launcher under Mono in install folders laid out here, each with a node.exe that
# records its pid, working folder and arguments in a log beside it and exits with CODE.
exe="$(cd "$(dirname "$0")/.." && pwd)/bin/Debug/net48/GarneviaPreviewLauncher.exe"
root=$(mktemp -d)
trap 'rm -rf "$root"' EXIT
pass=0 fail=0

check() {
	if [ "$2" = "$3" ]; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAIL $1: got '$2', want '$3'"; fi
}

# install [ID]: a new install folder in $dir; with ID, the payload is payloads/ID and the pointer names it.
install() {
	dir=$(mktemp -d -p "$root")
	cp "$exe" "$dir/"
	payload=$dir${1:+/payloads/$1}
	mkdir -p "$payload/scripts"
	touch "$payload/scripts/run-unsigned-preview.mjs" "$payload/garnevia-preview.json"
	printf '#!/bin/sh\necho "$$|$PWD|$*" > "${0%%/*}/log"\n[ -n "$SLEEP" ] && exec sleep "$SLEEP"\nexit "${CODE:-0}"\n' > "$payload/node.exe"
	chmod +x "$payload/node.exe"
	[ -z "$1" ] || echo "$1" > "$dir/current-payload.txt"
}

run() {
	mono "$dir/GarneviaPreviewLauncher.exe" "$@" > /dev/null 2>&1
	echo $?
}

field() { cut -d'|' -f"$1" "$payload/log" 2>/dev/null; }

# A plain start returns at once; the child runs in the payload folder with the bootstrap and no mode.
install
SECONDS=0
check "plain start" "$(SLEEP=5 run)" 0
check "plain start returns at once" $((SECONDS < 5)) 1
sleep 1
check "plain start child" "$(field 2-3)" "$dir|$dir/scripts/run-unsigned-preview.mjs"

# Check modes pass the mode on and return the child's exit code.
for mode in --verify --smoke-test; do
	install
	check "$mode" "$(CODE=5 run $mode)" 5
	check "$mode child" "$(field 3)" "$dir/scripts/run-unsigned-preview.mjs $mode"
done

# A child still running after 30 s is stopped and gives 3.
install
check "timeout" "$(SLEEP=60 run --verify)" 3
kill -0 "$(field 1)" 2>/dev/null
check "timeout stops the child" $? 1

# Other arguments give 2 and start nothing.
for args in "x" "--verify --smoke-test"; do
	install
	check "arguments $args" "$(run $args)" 2
	check "arguments $args start nothing" "$(field 1)" ""
done

# A valid pointer runs the child in payloads/<id>.
install b12-3
check "pointer" "$(run --verify)" 0
check "pointer folder" "$(field 2)" "$dir/payloads/b12-3"

# broken NAME: a check mode gives 1 and starts nothing.
broken() {
	check "$1" "$(run --verify)" 1
	check "$1 starts nothing" "$(find "$dir" -name log)" ""
}
install b1-1; echo "../payloads/b1-1" > "$dir/current-payload.txt"; broken "id outside the pattern"
install b1-1; printf 'b1-1%70s' "" > "$dir/current-payload.txt"; broken "pointer over 64 bytes"
install b1-1; echo b2-1 > "$dir/current-payload.txt"; broken "missing payload folder"
install b1-1; mv "$payload" "$dir/real"; ln -s "$dir/real" "$payload"; broken "linked payload folder"
install; rm "$payload/node.exe"; broken "no node.exe"

echo "$pass passed, $fail failed"
[ "$fail" = 0 ]
