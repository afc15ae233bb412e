#!/usr/bin/env bash
# The deploy server here: usage deploy-server.sh ROOT PORT. Builds the Dravevan Installer stand-in, zips its exe and
# .exe.config into ROOT/SmartNavigator/Deploy/DravevanInstaller.zip, writes version 1.0.0 beside it, then serves ROOT
# on 127.0.0.1:PORT with python3's http.server.
set -euo pipefail
root=$1 port=$2
stub=$(dirname "$0")/Dravevan.Installer
dotnet build "$stub/Dravevan.Installer.csproj" -nologo -v q >&2
out=$stub/bin/Debug/net48
mkdir -p "$root/SmartNavigator/Deploy"
rm -f "$root/SmartNavigator/Deploy/DravevanInstaller.zip"
python3 -m zipfile -c "$root/SmartNavigator/Deploy/DravevanInstaller.zip" "$out/Dravevan.Installer.exe" "$out/Dravevan.Installer.exe.config"
echo 1.0.0 > "$root/SmartNavigator/Deploy/DravevanInstallerVersao.txt"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$root"
