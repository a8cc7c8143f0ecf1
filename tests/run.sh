#!/usr/bin/env bash
# Runs the built FileApps.exe under Mono as a user would, on a handlers table and files made here.
cd "$(dirname "$0")/.."
exe=$PWD/bin/Debug/net48/FileApps.exe
dir=$(realpath "$(mktemp -d)")
trap 'rm -rf "$dir"' EXIT
passed=0 failed=0

check() { # name, expected, actual
  if [ "$2" == "$3" ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL $1: expected [$2], got [$3]"; fi
}
run() { mono "$exe" "$@" >"$dir/out" 2>"$dir/err"; echo $?; }

# Handlers a and b record which of them ran, and with what argument.
for id in a b; do
  printf '#!/bin/sh\necho "%s $1" > "%s/recorded"\n' $id "$dir" > "$dir/$id"
  chmod +x "$dir/$id"
done
printf '.txt\ta\tSay "A"\t%s\n.md\tm\tM\tcat\n.txt\tb\tB\t%s\n\tn\tNone\tcat\n' "$dir/a" "$dir/b" > "$dir/handlers.tsv"
export SHELL32_HANDLERS=$dir/handlers.tsv
echo text > "$dir/notes.txt"

check "list" 0 "$(run list "$dir/notes.txt")"
check "list output" '[{"id":"a","name":"Say \"A\""},{"id":"b","name":"B"}]' "$(cat "$dir/out")"
run list "$dir/README" >/dev/null
check "list with no extension" '[{"id":"n","name":"None"}]' "$(cat "$dir/out")"

check "open" 0 "$(run open "$dir/notes.txt" b)"
check "open runs the chosen handler" "b $dir/notes.txt" "$(cat "$dir/recorded")"
check "open with an unknown id" 1 "$(run open "$dir/notes.txt" z)"
check "open with an unknown id, message" "Application is not associated with this file type" "$(cat "$dir/err")"
check "open of a missing file" 1 "$(run open "$dir/missing.txt" a)"
[ -s "$dir/err" ]; check "open of a missing file, message" 0 $?

# Bad arguments end with 1 and print nothing.
check "too few arguments" 1 "$(run list; cat "$dir/out" "$dir/err")"
check "unknown command" 1 "$(run show "$dir/notes.txt"; cat "$dir/out" "$dir/err")"

echo "$passed passed, $failed failed"
[ "$failed" == 0 ]
