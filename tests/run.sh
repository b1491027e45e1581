#!/usr/bin/env bash
# Builds the setup program and runs both jobs under Mono and Xvfb, answering the dialogs with
# xdotool (Return is OK, Escape is Cancel). The update server is stubs/update-server on loopback.
set -u
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q || exit 1
exe=$PWD/src/bin/Debug/net48/EbbinboxSetup.exe
cer=$PWD/src/Ebbinbox-Test.cer
served=$PWD/stubs/update-server/ebbinbox/updates/Ebbinbox.appinstaller
store=/usr/share/.mono/certs/TrustedPeople # Mono's LocalMachine TrustedPeople store
port=18457
url=http://127.0.0.1:$port/ebbinbox/updates/Ebbinbox.appinstaller
export DISPLAY=:57
Xvfb $DISPLAY -nolisten tcp >/dev/null 2>&1 & xvfb=$!
python3 -m http.server --bind 127.0.0.1 --directory stubs/update-server $port >/dev/null 2>&1 & server=$!
trap 'kill $xvfb $server' EXIT
sleep 2
passed=0 failed=0

check() { # name, then a condition
    if eval "$2"; then passed=$((passed + 1)); echo "ok: $1"; else failed=$((failed + 1)); echo "FAILED: $1"; fi
}
trusted() { for f in "$store"/*; do cmp -s "$f" "$cer" && return 0; done; return 1; }
untrust() { for f in "$store"/*; do cmp -s "$f" "$cer" && rm "$f"; done; }

# The setup with no arguments and TMPDIR of its own, at update URL $1; the other arguments are the
# keys that answer its dialogs one after another. Leaves the exit code in $code, the temp dir in $tmp.
setup() {
    tmp=$(mktemp -d)
    TMPDIR=$tmp EBBINBOX_UPDATE_URL=$1 mono "$exe" & pid=$!
    for key in "${@:2}"; do
        id=$(timeout 60 xdotool search --sync --onlyvisible --name "Ebbinbox einrichten" | head -1)
        sleep 1 # a key sent before the dialog has drawn is lost
        xdotool key "$key"
        while xdotool search --onlyvisible --name "Ebbinbox einrichten" | grep -qx "$id"; do sleep 0.2; done
    done
    wait $pid
    code=$?
}

untrust
mono "$exe" /zertifikat
code=$?
check "/zertifikat imports the certificate" '[ $code = 0 ] && trusted'

untrust
setup "$url" Escape
check "Cancel ends with 1, downloads and imports nothing" '[ $code = 1 ] && [ ! -e $tmp/Ebbinbox.appinstaller ] && ! trusted'

# OK, then the message that Mono cannot hand the file to the shell.
setup "$url" Return Return
check "OK imports the certificate and downloads the served file" 'trusted && cmp -s $tmp/Ebbinbox.appinstaller "$served"'

# The elevated import fails when the store can't be written (a file where its folder belongs): that
# run's error, then the setup's message.
untrust
mv "$store" "$store.bak" && touch "$store"
setup "$url" Return Return Return
rm "$store" && mv "$store.bak" "$store"
check "a failed elevated import ends with 1 and downloads nothing" '[ $code = 1 ] && [ ! -e $tmp/Ebbinbox.appinstaller ]'

setup "http://127.0.0.1:$((port + 1))/ebbinbox/updates/Ebbinbox.appinstaller" Return Return
check "an unreachable update server ends with 2" '[ $code = 2 ]'

echo "$passed passed, $failed failed"
[ $failed = 0 ]
