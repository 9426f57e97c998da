#!/usr/bin/env bash
# Builds the tool, then runs it under mono on requests written into a temporary folder.
set -u
cd "$(dirname "$0")/.."
dotnet build -nologo -v q || exit 1
exe=$PWD/bin/Debug/net48/EtcTextOutline.exe dejavu=/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf
tmp=$(mktemp -d); trap 'rm -rf "$tmp"' EXIT
export HOME=$tmp/home; mkdir -p "$HOME/.fonts"
passed=0 failed=0
check() { if eval "$2"; then passed=$((passed+1)); else failed=$((failed+1)); echo "FAIL: $1"; fi; }
run() { rm -f "$tmp/out"; printf '%s' "$1" > "$tmp/req.json"; mono "$exe" "$tmp/req.json" "$tmp/out" > "$tmp/stdout" 2> "$tmp/stderr"; code=$?; }
request() { local mode=$1 jobs=; shift; for j in "$@"; do jobs+=${jobs:+,}$j; done; printf '{"mode":"%s","jobs":[%s]}' "$mode" "$jobs"; }
job() { printf '{"id":"%s","text":"%s","font":"%s","bigfont":"%s"}' "$@"; }
status() { grep -o "^(\"$1\" \"[a-z-]*\"" "$tmp/out" | cut -d' ' -f2 | tr -d '"'; }

run "$(request Original "$(job hi Hi 'DejaVu Sans' '')" "$(job o o 'DejaVu Sans' '')")"
check "family name: two texts ok, contours counted, points within 0..1" '[ $code = 0 ] && grep -qx OUTLINE_JOBS=2 "$tmp/stdout" &&
  [ "$(status hi)" = ok ] && grep -q "^(\"o\" \"ok\" ((.*) 2)$" "$tmp/out" &&
  grep -oE "\((-?[0-9.]+) (-?[0-9.]+)\)" "$tmp/out" | tr -d "()" | awk "\$1<0||\$1>1||\$2<0||\$2>1{bad=1} END{exit bad||NR<10}"'

run "$(request Original "$(job hi Hi 'DejaVu Sans' '')" "$(job hangul 한글 'DejaVu Sans' '')" "$(job empty '' 'DejaVu Sans' '')" \
  "$(job big o 'DejaVu Sans' whgtxt.shx)" "$(job shx o txt.shx '')" "$(job unknown o nowhere.ttf '')" "$(job blank '   ' 'DejaVu Sans' '')" \
  '{"id":"notext","font":"DejaVu Sans","bigfont":""}' "$(job last o 'DejaVu Sans' '')")"
check "single texts refused, batch goes on" '[ $code = 0 ] && grep -qx OUTLINE_JOBS=9 "$tmp/stdout" &&
  [ "$(for id in hi hangul empty big shx unknown blank notext last; do status $id; done | xargs)" = "ok missing-glyph invalid-text bigfont-not-supported font-not-supported font-not-supported invalid-geometry outline-failed ok" ]'

mono "$exe" "$tmp/req.json" > /dev/null 2>&1; code=$?
check "one argument exits 2" '[ $code = 2 ]'
run "$(request Bold "$(job a o 'DejaVu Sans' '')")"
check "unknown mode refused" '[ $code = 1 ] && grep -qx "Exception: Invalid font mode" "$tmp/stderr" && [ ! -e "$tmp/out" ]'
run "$(request Original $(for i in $(seq 257); do job $i '' x ''; echo; done))"
check "more than 256 texts refused" '[ $code = 1 ] && grep -qx "Exception: Text count exceeds 256" "$tmp/stderr" && [ ! -e "$tmp/out" ]'
run '{"mode":'
check "unreadable JSON refused" '[ $code = 1 ] && grep -qE "^[A-Za-z]+: " "$tmp/stderr" && [ ! -e "$tmp/out" ]'

# A font in the Fonts folder takes over its family under libgdiplus, so the file fonts come last.
cp "$dejavu" "$HOME/.fonts/"; cp "$dejavu" "$HOME/.fonts/sample.ttf"; cp "$dejavu" "$HOME/.fonts/cour.ttf"; echo bitmap > "$HOME/.fonts/coure.fon"
fonts="$HOME/.mono/registry/CurrentUser/software/microsoft/windows nt/currentversion/fonts"; mkdir -p "$fonts"
echo '<values><value name="Courier 10,12,15" type="string">coure.fon</value><value name="Courier New (TrueType)" type="string">cour.ttf</value>
  <value name="Sample Font (TrueType)" type="string">sample.ttf</value></values>' > "$fonts/values.xml"
run "$(request Original "$(job path o "$dejavu" '')" "$(job folder o DejaVuSans.ttf '')" "$(job registry o 'Sample Font' '')" "$(job exact o cour.ttf '')")"
check "font file by full path, Fonts folder and registry; a file in the Fonts folder beats a related registry entry" '[ $code = 0 ] &&
  [ "$(status path) $(status folder) $(status registry) $(status exact)" = "ok ok ok ok" ]'

cp "$dejavu" "$HOME/.fonts/malgun.ttf"
run "$(request Malgun "$(job shx o txt.shx whgtxt.shx)")"
check "Malgun mode ignores the job's font and bigfont" '[ $code = 0 ] && [ "$(status shx)" = ok ]'

echo "$passed passed, $failed failed"
[ $failed = 0 ]
