#!/usr/bin/env bash
# Runs the real setup exe under Xvfb, one case a job; the last line says how many passed and failed.
cd "$(dirname "$0")/.."
dotnet build src/SmartNavigator.Setup.csproj -nologo -v q || exit 1
EXE=src/bin/Debug/net48/SmartNavigator.Setup.exe
passed=0 failed=0
check() { if "${@:2}"; then passed=$((passed + 1)); echo "ok: $1"; else failed=$((failed + 1)); echo "FAIL: $1"; fi; }
free_port() { python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }

# Nothing installed and nothing listening: the window stays up with the error.
window_stays_on_error() {
    XDG_CONFIG_HOME=$(mktemp -d) SMARTNAVIGATOR_BASE_URL=http://127.0.0.1:$(free_port)/SmartNavigator/Deploy xvfb-run -a bash -c \
        "mono $EXE & pid=\$!; sleep 5; kill -0 \$pid && xwininfo -root -tree | grep -q '\"Smart Navigator Setup v1.0.0\"'; r=\$?; kill \$pid; exit \$r"
}
check "window stays open when the first download fails" window_stays_on_error

ROOT=$(mktemp -d) PORT=$(free_port)
DEPLOY=$ROOT/SmartNavigator/Deploy
stubs/deploy-server.sh "$ROOT" "$PORT" >/dev/null 2>&1 &
server=$!
trap 'kill $server' EXIT
for _ in $(seq 300); do (echo > /dev/tcp/127.0.0.1/$PORT) 2>/dev/null && break; sleep 0.2; done
cp "$DEPLOY/DravevanInstaller.zip" "$ROOT/kept.zip"

# Runs the setup with a fresh ApplicationData; with "installed", the installer is unpacked there first, less its .exe.config.
run_setup() {
    local appdata; appdata=$(mktemp -d)
    INST=$appdata/vendor.example/Dravevan.Installer
    if [ "$1" = installed ]; then python3 -m zipfile -e "$ROOT/kept.zip" "$INST" && rm "$INST/Dravevan.Installer.exe.config"; fi
    XDG_CONFIG_HOME=$appdata SMARTNAVIGATOR_BASE_URL=http://127.0.0.1:$PORT/SmartNavigator/Deploy timeout 60 xvfb-run -a mono "$EXE" >/dev/null 2>&1
}
# The installer is started after the setup closes: waits up to 10 s for its started.txt.
started() {
    for _ in $(seq 50); do grep -qx -- --category=SmartNavigator "$INST/started.txt" 2>/dev/null && return 0; sleep 0.2; done
    return 1
}
downloaded() { [ -f "$INST/Dravevan.Installer.exe.config" ]; }

first_install() { run_setup new && downloaded && started; }
up_to_date() { echo 1.0.9 > "$DEPLOY/DravevanInstallerVersao.txt"; run_setup installed && ! downloaded && started; }
update() { echo 1.1.0 > "$DEPLOY/DravevanInstallerVersao.txt"; run_setup installed && downloaded && started; }
offline() { rm "$DEPLOY/DravevanInstallerVersao.txt"; run_setup installed && ! downloaded && started; }
failed_download() { echo 1.1.0 > "$DEPLOY/DravevanInstallerVersao.txt"; rm "$DEPLOY/DravevanInstaller.zip"; run_setup installed && started; }
check "first install downloads and starts the installer" first_install
check "same major.minor starts the installed one without a download" up_to_date
check "another major.minor downloads the update and starts it" update
check "offline starts the installed one without a download" offline
check "failed download still starts the installed one" failed_download

# After the failed download, a broken installed one that can't be started: the window stays and shows why.
start_fails() {
    local appdata; appdata=$(mktemp -d)
    mkdir -p "$appdata/vendor.example/Dravevan.Installer" && echo broken > "$appdata/vendor.example/Dravevan.Installer/Dravevan.Installer.exe"
    XDG_CONFIG_HOME=$appdata SMARTNAVIGATOR_BASE_URL=http://127.0.0.1:$PORT/SmartNavigator/Deploy xvfb-run -a bash -c \
        "mono $EXE & pid=\$!; for _ in \$(seq 50); do xwininfo -root -tree | grep -q '\"Erro: Access denied\"' && break; sleep 0.2; done; kill -0 \$pid && xwininfo -root -tree | grep -q '\"Erro: Access denied\"'; r=\$?; kill \$pid; exit \$r"
}
check "a broken installed one that can't be started leaves the error on the window" start_fails

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
