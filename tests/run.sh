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

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
