#!/usr/bin/env bash
# Builds the program and the stand-ins, then runs the tests: first the program's own test mode
# (--test ... expect=NAME|VALUE, exit code = failures), then the running program, driven as a user
# would (another process copying, commands on its pipe, keys and clicks with xdotool).
# Ends with the line "N passed, N failed". Needs mono, Xvfb (when there is no DISPLAY), xdotool,
# x11-utils, openbox, trayer and python3.
set -u
cd "$(dirname "$0")/.."
ROOT=$PWD
dotnet build src -c Release -nologo -v q > /tmp/multiclip-build.log 2>&1 || { cat /tmp/multiclip-build.log; echo "0 passed, 1 failed"; exit 1; }
BIN=$ROOT/src/bin/Release/net48
EXE=$BIN/MultiClipboard.exe
T=$(mktemp -d)
PIDS=()
cleanup() { for p in "${PIDS[@]}"; do kill "$p" 2>/dev/null; done; rm -rf "$T"; }
trap cleanup EXIT
if [ -z "${DISPLAY:-}" ]; then
  n=90; while [ -e /tmp/.X11-unix/X$n ]; do n=$((n + 1)); done
  Xvfb :$n -screen 0 1280x800x24 > /dev/null 2>&1 & PIDS+=($!)
  export DISPLAY=:$n; sleep 1
fi
export HOME=$T/home IZ_DATA=$T/data WINSTUB_DIR=$T/clip
mkdir -p "$HOME" "$IZ_DATA" "$T/out" "$T/out2" "$T/fd"
touch "$T/f1"; echo x > "$T/fd/in"
TAB=$'\t'
pass=0; failed=0
result() { if [ "$2" = 0 ]; then pass=$((pass + 1)); echo "ok    $1"; else failed=$((failed + 1)); echo "FAIL  $1"; fi; }
check() { local name=$1; shift; "$@" > /dev/null 2>&1; result "$name" $?; }
# t NAME ARG...: one run of the test mode; it passes when every expect= holds.
t() {
  local name=$1; shift
  mono "$EXE" --test "$@" log="$T/$name.log" > /dev/null 2>&1
  local rc=$?; result "$name" $rc; [ $rc = 0 ] || cat "$T/$name.log"
}
utf16() { printf '%s\0' "$1" | iconv -f UTF-8 -t UTF-16LE; }
# a 4x3 picture as CF_DIB, copied by another program
python3 -c "
import struct, sys
sys.stdout.buffer.write(struct.pack('<IiiHHIIiiII', 40, 4, 3, 1, 24, 0, 36, 0, 0, 0, 0) + bytes([0, 0, 255] * 12))" > "$T/pic.dib"

echo "## test mode"
t record-text settext=가나다 record dump 'expect=item0|T|가나다'
t record-html sethtml=hi record dump 'expect=item0|TR|hi'
t record-rtf setrtf=hi record dump 'expect=item0|TR|hi'
t record-table 'settable=a\tb\nc\td' record dump 'expect=item0|TRB|a\tb\nc\td'
t record-files "setfiles=$T/f1;$T/fd" record dump 'expect=item0|F|(null)'
t cut-goes-back-as-copy "setcut=$T/f1" record write=0 "expect=write|seq=ok${TAB}kinds=F${TAB}n=2${TAB}drop=1${TAB}text=(null)" 'expect=writediff|0'
t write-back sethtml=hi record write=0 'expect=writediff|0' 'settext=a\tb' record 'write=0|plain' "expect=write|seq=ok${TAB}kinds=T${TAB}n=1${TAB}drop=-${TAB}text=a b"
t excluded-never-kept setexclude=secret record 'expect=record|excluded' sethistoff=h record 'expect=record|excluded' dump 'expect=count|0'
t itemcap-keeps-part itemcap=10 settext=longer-than-ten record dump 'expect=item0|TP|longer-than-ten'
t capacity cap=2 settext=a record settext=b record settext=c record dump 'expect=count|2' 'expect=item0|T|c' 'expect=item1|T|b'
t duplicate-to-front-drop-resize cap=3 settext=a record settext=b record settext=a record dump 'expect=count|2' 'expect=item0|T|a' 'drop=1' 'expect=drop|1' 'resize=1' 'expect=resize|1' dump 'expect=count|1'
t plain-modes "setfiles=$T/f1;$T/fd" record 'plain=0||names' 'expect=plain|f1\nfd' 'plain=0||paths' "expect=plain|$T/f1\\n$T/fd" \
  'plain=0||plain' "expect=plain|$T/f1\\n$T/fd" 'settext=a\tb' record 'plain=0|notepad' 'expect=plain|a b' 'source=0|EXCEL' 'plain=0|EXCEL' 'expect=plain|a\tb'
t save-to-folder 'settext=a\tb' record "save=0|$T/out" 'expect=save|IxtaNia_261031_155200.txt' "save=0|$T/out|plain" 'expect=save|IxtaNia_261031_155200_2.txt' \
  "setfiles=$T/f1;$T/fd" record "save=0|$T/out" 'expect=save|f1 외 1개' "save=0|$T/out|names" 'expect=save|IxtaNia_261031_155200_3.txt'
check save-original-keeps-tabs grep -q "a${TAB}b" "$T/out/IxtaNia_261031_155200.txt"
check save-plain-turns-tabs grep -q "a b" "$T/out/IxtaNia_261031_155200_2.txt"
check save-files-copied test -f "$T/out/fd/in"
check save-names-list grep -q "^fd" "$T/out/IxtaNia_261031_155200_3.txt"
t save-missing-folder settext=x record "save=0|$T/nope" 'expect=save|ERR 이 위치에는 파일을 만들 수 없습니다.\n(내 PC·라이브러리 같은 곳은 폴더를 열고 해 주세요)'
"$BIN/clipput" 8 "$T/pic.dib" > /dev/null
t picture-from-other-program record dump "save=0|$T/out2" 'expect=save|IxtaNia_261031_155200.png' 'plain=0' 'expect=plain|(null)' \
  'menu=0|notepad' 'expect=menu|원본 그대로:O(x),서식 없이:T(x),파일 이름:N(x),파일 경로:P(x)' 'menu=0|mspaint' 'expect=menu|원본 그대로:O,서식 없이:T(x),파일 이름:N(x),파일 경로:P(x)'
check picture-size grep -q "^ITEM${TAB}0${TAB}I${TAB}4x3" "$T/picture-from-other-program.log"
check picture-saved-as-png bash -c "head -c 4 '$T/out2/IxtaNia_261031_155200.png' | grep -q PNG"
# over the cap with no format that fits once shrunk: nothing is kept, and reading does not fail
t picture-over-cap-skipped itemcap=50 record 'expect=record|none' dump 'expect=count|0'
t menu-program 'settext=a\tb' record 'menu=0|notepad' 'expect=menu|원본 그대로:O,서식 없이:T,파일 이름:N(x),파일 경로:P(x)' 'expect=menuhint|서식 없이 붙이면 칸 나눔(탭)이 빈칸이 됩니다.' \
  'source=0|EXCEL' 'menu=0|EXCEL' 'expect=menuhint|엑셀에서 엑셀로 — 서식 없이 붙여도 칸 나눔을 지킵니다.' settext=plain record 'menu=0|notepad' 'expect=menuhint|'
t menu-folder "setfiles=$T/f1;$T/fd" record "menu=0|explorer|$T/out" 'expect=menu|원본 그대로:O,서식 없이:T,파일 이름:N,파일 경로:P' 'expect=bar|out 폴더에 저장: 복사한 파일 그대로' \
  settext=x record "menu=0||$HOME/Desktop" 'expect=bar|바탕 화면에 저장: .txt 파일' 'expect=menuhint|글을 .txt 파일로 만듭니다.'
t watcher-own-writes-pause watch settext=a pump=800 recorded 'expect=recorded|1' ownwrite=0 pump=800 recorded 'expect=recorded|1' \
  pause=1 settext=b pump=800 recorded 'expect=recorded|1' pause=0 settext=c pump=800 recorded 'expect=recorded|2'
t settings-defaults defaults "expect=defaults|3x3${TAB}Ctrl + Shift + V${TAB}oursfirst=1${TAB}apps=EXCEL,WINWORD,chrome,msedge"
t settings-save-load saveload 'expect=savenone|없음'
t hotkey-text 'hotkey=Ctrl+Alt+B' "expect=hotkey|Ctrl + Alt + B${TAB}Ctrl+Alt+B${TAB}none=0" 'hotkey=Ctrl+Nothing' "expect=hotkey|없음${TAB}${TAB}none=1" \
  'hotkey=Ctrl + Shift + F5' "expect=hotkey|Ctrl + Shift + F5${TAB}Ctrl+Shift+F5${TAB}none=0" 'hotkey=Ctrl+Alt' "expect=hotkey|없음${TAB}${TAB}none=1"
t autostart autostart=fix 'expect=autostart|(none)' autostart=register "expect=autostart|\"$EXE\" --tray" autostart=unregister 'expect=autostart|(none)'
t explorer-menu explorer=fix 'expect=explorer|(none)' explorer=register "expect=explorer|\"$EXE\" --explorer \"%V\"" explorer=unregister 'expect=explorer|(none)'
REG=$HOME/.mono/registry/CurrentUser/software
mono "$EXE" --test autostart=register explorer=register > /dev/null 2>&1
sed -i "s#$EXE#/old/MultiClipboard.exe#" "$REG/microsoft/windows/currentversion/run/values.xml" "$REG/classes/directory/background/shell/bralatec/command/values.xml"
t fix-if-moved autostart=fix "expect=autostart|\"$EXE\" --tray" explorer=fix "expect=explorer|\"$EXE\" --explorer \"%V\""
t start-menu-here start=fix "expect=start|(none)${TAB}Orin Labs/Orin Multi Clipboard.lnk"
t not-elevated settext=x elevated 'expect=elevated|0'

echo "## running program"
PIPE=/tmp/CoreFxPipe_TalleTo_MultiClipboard_$(id -un)
send() { python3 - "$PIPE" "$1" << 'EOF'
import socket, sys
s = socket.socket(socket.AF_UNIX); s.connect(sys.argv[1]); s.sendall((sys.argv[2] + "\n").encode())
sys.exit(0 if s.recv(1) == b"1" else 1)
EOF
}
# Every window name (balloons, labels and windows carry their text) is noted twice a second.
(while :; do xwininfo -root -tree >> "$T/seen.txt" 2> /dev/null; sleep 0.5; done) & PIDS+=($!)
seen() { grep -qF "$1" "$T/seen.txt"; }
wait_seen() { for _ in $(seq 1 $(($2 * 4))); do seen "$1" && return 0; sleep 0.25; done; return 1; }
# win NAME: the id of the shown window whose name starts with NAME
win() {
  local id
  for id in $(xwininfo -root -tree 2> /dev/null | grep -F "\"$1" | awk '{print $1}'); do
    xwininfo -id "$id" | grep -q IsViewable && { echo "$id"; return; }
  done
}
# click NAME DX DY: clicks at that offset inside the window named NAME
click() {
  local w X Y; w=$(win "$1"); [ -n "$w" ] || return 1
  read -r X Y < <(xwininfo -id "$w" | awk '/Absolute upper-left X/ {x = $NF} /Absolute upper-left Y/ {y = $NF} END {print x, y}')
  xdotool mousemove $((X + $2)) $((Y + $3)) click 1; sleep 0.6
}
P1=$((20000 + RANDOM % 20000)); P2=$((P1 + 1))
python3 stubs/site.py $P1 1.2.0.0 "$T/reports.txt" & PIDS+=($!)
python3 stubs/site.py $P2 1.0.0.0 "$T/reports2.txt" & PIDS+=($!)

# a system tray, its icons at the top left; the program's icon docks only when it runs first
trayer --edge top --align left > /dev/null 2>&1 & PIDS+=($!)
for _ in $(seq 40); do [ -n "$(win panel)" ] && break; sleep 0.25; done; sleep 0.5
# B: the user's first start, with a stale Explorer menu left by a moved exe.
sed -i "s#$EXE#/old/MultiClipboard.exe#" "$REG/classes/directory/background/shell/bralatec/command/values.xml"
mono "$EXE" --test autostart=unregister > /dev/null 2>&1
export IZ_DATA=$T/b IZ_UPDATE_URL=http://127.0.0.1:$P1/v.json IZ_REPORT_URL=http://127.0.0.1:$P1/report
mono "$EXE" > "$T/b.out" 2>&1 & B=$!; PIDS+=($B)
check first-run-balloon wait_seen "칸까지 기억합니다" 10
check first-run-saved grep -q 'firstrundone=1' "$T/b/settings.txt"
check first-run-autostart grep -qF -- "$EXE&quot; --tray" "$REG/microsoft/windows/currentversion/run/values.xml"
check start-fixes-explorer-menu grep -qF -- "$EXE&quot; --explorer" "$REG/classes/directory/background/shell/bralatec/command/values.xml"
check update-balloon wait_seen "새 버전 V1.2.0.0" 30

utf16 "복사한 글" | "$BIN/clipput" 13 - > /dev/null; sleep 0.6
send "dump|$T/d1.txt"; sleep 0.5
check records-other-program grep -qP "^0\t.*\tT\t복사한 글$" "$T/d1.txt"
printf 'a\tb\0' | iconv -f UTF-8 -t UTF-16LE | "$BIN/clipput" 13 - > /dev/null; sleep 0.6
send "explorer|$T/out3"; sleep 1; xdotool key 1
check folder-missing-warns wait_seen "이 위치에는 파일을 만들 수 없습니다" 5
mkdir -p "$T/out3"
send "explorer|$T/out3"; sleep 1; xdotool key 2; sleep 1
check folder-save grep -qx $'\xef\xbb\xbf복사한 글' "$T"/out3/IxtaNia_*.txt
check folder-save-balloon wait_seen "out3 폴더에 만들었습니다: IxtaNia_" 5
rm -f "$T"/out3/*
send "explorer|$T/out3"; sleep 1; send "menu|0"; sleep 1; xdotool key t; sleep 1
check menu-key-picks-plain grep -qx $'\xef\xbb\xbfa b' "$T"/out3/IxtaNia_*.txt
send "paste"; sleep 1; xdotool key 2; sleep 1.5
check paste-no-window-warns wait_seen "붙여 넣을 창을 찾지 못했습니다" 5
IZ_DATA=$T/data mono "$EXE" --test record dump 'expect=item0|T|복사한 글' log="$T/p.log" > /dev/null 2>&1
result paste-puts-item-on-clipboard $?
send "dump|$T/d2.txt"; sleep 0.5
check paste-not-recorded test "$(wc -l < "$T/d2.txt")" = 2

# tray menu (opened at the pointer, by a right click on the tray icon or by the command): pause, then clear all
xdotool mousemove 12 12 click 3; sleep 1; xdotool mousemove 77 53 click 1; sleep 0.5
utf16 "while paused" | "$BIN/clipput" 13 - > /dev/null; sleep 0.8
send "dump|$T/d3.txt"; sleep 0.5
check tray-right-click-menu-pauses bash -c "! grep -q paused '$T/d3.txt'"
xdotool mousemove 12 12 click 1; sleep 1
check tray-left-click-list-shows-paused test -n "$(win '기록 멈춤')"
xdotool key Escape; sleep 0.5
check escape-hides-list test -z "$(win '기록 멈춤')"
xdotool mousemove 100 100; send traymenu; sleep 1; xdotool mousemove 165 141 click 1; sleep 0.5
utf16 "resumed" | "$BIN/clipput" 13 - > /dev/null; sleep 0.8
send "dump|$T/d4.txt"; sleep 0.5
check resume-from-tray-menu grep -q "resumed" "$T/d4.txt"
xdotool mousemove 100 100; send traymenu; sleep 1; xdotool mousemove 165 163 click 1; sleep 0.5
send "dump|$T/d5.txt"; sleep 0.5
check clear-all-from-tray-menu test ! -s "$T/d5.txt"

# another program's window in front (winfront), the hotkey pressed: the picked item is pasted into it, then the old clipboard comes back
"$BIN/winfront" Notepad > "$T/wf" & WF=$!; PIDS+=($WF); sleep 0.5
utf16 older | "$BIN/clipput" 13 - > /dev/null; sleep 0.6
utf16 newer | "$BIN/clipput" 13 - > /dev/null; sleep 0.6
xdotool key ctrl+shift+v; sleep 1
check hotkey-list-names-window test -n "$(win 'winfront에 붙여 넣기')"
click "Welvirel 멀티 붙여넣기" 302 100; sleep 1.5
check paste-into-window-in-front test "$(cat "$WINSTUB_DIR/windows/$(head -1 "$T/wf").pasted")" = older
IZ_DATA=$T/data mono "$EXE" --test record dump 'expect=item0|T|newer' log="$T/p2.log" > /dev/null 2>&1
result paste-puts-old-clipboard-back $?
send "dump|$T/d6.txt"; sleep 0.5
check paste-into-window-not-recorded test "$(cut -f4 "$T/d6.txt" | tr '\n' ' ')" = "newer older "
kill $WF; mkdir -p "$HOME/Desktop"
"$BIN/winfront" Progman > /dev/null & WF=$!; PIDS+=($WF); sleep 0.5
send paste; sleep 1
check desktop-in-front-opens-folder-list test -n "$(win '바탕 화면에 저장')"
click "Welvirel 멀티 붙여넣기" 100 100; sleep 0.5
check desktop-in-front-saves grep -qx $'\xef\xbb\xbfnewer' "$HOME"/Desktop/IxtaNia_*.txt
kill $WF
send "explorer|$T/out3"; sleep 1
utf16 "new while open" | "$BIN/clipput" 13 - > /dev/null; sleep 1
check open-list-follows-store test -n "$(win 'out3 폴더에 저장: .txt 파일')"
rm -f "$T"/out3/*; click "Welvirel 멀티 붙여넣기" 100 100; sleep 0.5
check click-on-cell-picks grep -q "new while open" "$T"/out3/IxtaNia_*.txt

# settings: a key another program holds is refused; a free key and a 4 x 3 grid are kept
SET="Orin Multi Clipboard 설정"
send settings; sleep 1.5
check settings-opens test -n "$(win "$SET")"
click "$SET" 200 36; xdotool key shift+a; click "$SET" 560 413; sleep 0.5
check settings-key-needs-ctrl-alt-win grep -q '^key=Ctrl+Shift+V$' "$T/b/settings.txt"
send settings; sleep 1.5
click "$SET" 200 36; xdotool key ctrl+alt+q
# A: another copy (its own user name, so its own pipe), started hidden (--tray) now, takes Ctrl+Alt+Q; its site announces the same version.
mkdir -p "$T/a"
printf 'key=Ctrl+Alt+Q\nfirstrundone=1\nautostartasked=1\ncols=9\nrows=x\noursfirst=yes\n' > "$T/a/settings.txt"
USER=earlier IZ_DATA=$T/a IZ_UPDATE_URL=http://127.0.0.1:$P2/v.json mono "$EXE" --tray > "$T/a.out" 2>&1 & PIDS+=($!)
sleep 3
check tray-start-is-silent bash -c "! grep -qF '실행 중입니다' '$T/seen.txt'"
check settings-bad-values-keep-defaults grep -qz 'cols=3.rows=3.key=Ctrl+Alt+Q.oursfirst=1.apps=EXCEL,WINWORD,chrome,msedge' "$T/a/settings.txt"
click "$SET" 560 413; sleep 0.5; xdotool key Return; sleep 0.5
check settings-refuses-taken-key grep -q '^key=Ctrl+Shift+V$' "$T/b/settings.txt"
click "$SET" 200 36; xdotool key ctrl+alt+b; click "$SET" 188 116; xdotool key Down Return; sleep 0.3
click "$SET" 300 66; click "$SET" 520 75; sleep 1
click "프로그램 목록 - Orin" 100 150; xdotool key ctrl+a BackSpace; xdotool type notepad.exe; xdotool key ctrl+Return; xdotool type EXCEL; xdotool key ctrl+Return; xdotool type ' excel '
click "프로그램 목록 - Orin" 240 310; sleep 0.5
click "$SET" 560 413; sleep 0.8; xdotool key Return; sleep 0.8
check settings-others-first-list grep -qz 'oursfirst=0.apps=notepad,EXCEL.' "$T/b/settings.txt"
check settings-apply-saves grep -q '^key=Ctrl+Alt+B$' "$T/b/settings.txt"
check settings-grid-saved grep -q '^cols=4$' "$T/b/settings.txt"
send hide; sleep 0.8
check hide-closes-settings test -z "$(win "$SET")"
send bogus; sleep 1.5
check unknown-command-opens-settings test -n "$(win "$SET")"
send hide; sleep 0.5
send "warn|4,3,2"; sleep 1
check warn-dialog wait_seen "넘치는 오래된 칸 2개가 지워집니다" 3
click 'Orin Multi Clipboard"' 380 148

# error report from the tray menu
xdotool mousemove 100 100; send traymenu; sleep 1; xdotool mousemove 165 236 click 1; sleep 1.5
REP="오류 신고 - Welvirel"
click "$REP" 380 270; sleep 0.5; xdotool key Return; sleep 0.5
check report-empty-refused test ! -s "$T/reports.txt"
click "$REP" 200 100; xdotool type "it broke"; click "$REP" 380 270; sleep 1.5; xdotool key Return
check report-arrives python3 -c "
import json, sys
r = json.loads(open('$T/reports.txt').readline())
sys.exit(0 if r['text'] == 'it broke' and 'cols=4' in r['settings'] and 'log' in r else 1)"

check update-same-version-silent bash -c "for _ in \$(seq 60); do grep -q GET '$T/reports2.txt.requests' && break; sleep 0.5; done
  sleep 2; grep -q GET '$T/reports2.txt.requests' && ! grep -qF '새 버전 V1.0.0.0' '$T/seen.txt'"

send quit; sleep 2
check quit-ends-process bash -c "! kill -0 $B"
# others first, for winfront (settings written before the restart): its window takes the hotkey as its own Ctrl+Shift+V
sed -i 's/^key=.*/key=Ctrl+Shift+V/; s/^apps=.*/&,winfront/' "$T/b/settings.txt"
mono "$EXE" > "$T/b2.out" 2>&1 & B=$!; PIDS+=($B)
check restart-running-balloon wait_seen "시계 옆에서 실행 중입니다" 10
"$BIN/winfront" Notepad > "$T/wf" & WF=$!; PIDS+=($WF); sleep 0.5
utf16 "handed over" | "$BIN/clipput" 13 - > /dev/null; sleep 0.6
xdotool key ctrl+shift+v; sleep 1.5
check others-first-hands-key-over test -z "$(win 'winfront에 붙여 넣기')" -a "$(cat "$WINSTUB_DIR/windows/$(head -1 "$T/wf").pasted")" = "handed over"
kill $WF; cp "$BIN/winfront" "$T/otherfront"
LD_LIBRARY_PATH=$BIN "$T/otherfront" Notepad > /dev/null & WF=$!; PIDS+=($WF); sleep 0.5
xdotool key ctrl+shift+v; sleep 1.5
check others-first-key-registered-again test -n "$(win 'otherfront에 붙여 넣기')"
kill $WF
send quit; sleep 1.5
mono "$EXE" --explorer "$T/out3" > "$T/b3.out" 2>&1 & PIDS+=($!); sleep 4
check explorer-start-opens-list test -n "$(win 'out3 폴더에 저장')"
check restart-keeps-grid bash -c "xwininfo -id $(win 'Welvirel 멀티 붙여넣기') | grep -q 'Width: 790'"
send quit; sleep 1.5

# Losing focus hides the list; only a window manager tells the program that it lost focus.
n=$((${DISPLAY#:} + 1)); while [ -e /tmp/.X11-unix/X$n ]; do n=$((n + 1)); done
Xvfb :$n -screen 0 1280x800x24 > /dev/null 2>&1 & PIDS+=($!); sleep 1
DISPLAY=:$n openbox > /dev/null 2>&1 & PIDS+=($!); sleep 1
DISPLAY=:$n mono "$EXE" --explorer "$T/out3" > "$T/c.out" 2>&1 & PIDS+=($!); sleep 4
check list-open-under-window-manager test -n "$(DISPLAY=:$n win 'out3 폴더에 저장')"
DISPLAY=:$n xdotool mousemove 50 50 click 1; sleep 1
check losing-focus-hides-list test -z "$(DISPLAY=:$n win 'out3 폴더에 저장')"
send quit; sleep 1

echo "$pass passed, $failed failed"
[ "$failed" = 0 ]
