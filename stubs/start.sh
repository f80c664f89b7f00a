#!/usr/bin/env bash
# Start script for Festplattenwarner under Mono with the stand-ins of this folder (see README):
# the Windows API library (dllmap in the built Festplattenwarner.exe.config), smartctl.exe and
# winget.exe on PATH, the WMI stand-in on MONO_PATH, the Hard Disk Sentinel and WinDirStat folders
# registered in the emulated HKLM under MONO_REGISTRY_PATH. The program folders are copies in the
# state folder, where they record their calls.
# It runs the built program with the switches given, on the current DISPLAY, or under xvfb-run
# where there is none. Build first with: dotnet build Festplattenwarner.csproj
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
exe="${FESTPLATTENWARNER_EXE:-$stubs/../bin/Debug/net48/Festplattenwarner.exe}"
state="${FESTPLATTENWARNER_STUB_STATE:-$HOME/.local/share/festplattenwarner-stubs}"
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$state/machine-registry}"

# Registers a stand-in program folder through an uninstall entry in the emulated HKLM.
register() {
    local key="$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/windows/currentversion/uninstall/$(echo "$1" | tr 'A-Z' 'a-z')"
    mkdir -p "$key"
    printf '<values>\n<value name="DisplayName"\ntype="string">%s</value>\n<value name="InstallLocation"\ntype="string">%s</value>\n</values>\n' "$1" "$2" > "$key/values.xml"
}

for tool in hdsentinel windirstat winget; do
    mkdir -p "$state/$tool"
    cp -p "$stubs/$tool/"*.exe "$state/$tool/"
done
# The Hard Disk Sentinel status file is written fresh now, since the app reads only status files
# younger than 48 hours.
cp "$stubs/hdsentinel/HDSentinel.xml" "$state/hdsentinel/"
touch "$state/hdsentinel/HDSentinel.xml"
register "Hard Disk Sentinel" "$state/hdsentinel"
register "WinDirStat" "$state/windirstat"

export PATH="$stubs/smartctl:$state/winget:$PATH"
# The WMI stand-in built beside the program (wmi/System.Management.dll) is loaded instead of Mono's.
export MONO_PATH="$(dirname "$exe")/wmi${MONO_PATH:+:$MONO_PATH}"

if [ -z "${DISPLAY:-}" ]; then
    exec xvfb-run -a mono "$exe" "$@"
fi
exec mono "$exe" "$@"
