#!/usr/bin/env bash
# Starts the launcher against the stand-ins of stubs/: installs what is missing, builds the
# launcher and the game client stand-in, points both hosts at this machine with a trusted
# self-signed certificate, starts server.py, registers the game folder as the installer's
# InstallLocation in Mono's registry and runs VelnoLin.exe under Mono (on Xvfb without a display).
# Usage: stubs/run.sh [--self-update] [game folder]   (logs and state in $STUB_STATE)
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
root="$(dirname "$stubs")"
self_update=false
if [ "${1:-}" = "--self-update" ]; then self_update=true; shift; fi
state="${STUB_STATE:-/tmp/velnolin-stubs}"
game="$(mkdir -p "${1:-$state/game}" && cd "${1:-$state/game}" && pwd)"
export STUB_LOG_DIR="$state/logs"
mkdir -p "$STUB_LOG_DIR" "$state/launcher"

if ! command -v mono >/dev/null || ! command -v Xvfb >/dev/null || [ ! -e /usr/lib/mono/4.5/System.Windows.Forms.dll ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-devel libmono-system-windows-forms4.0-cil ca-certificates-mono xvfb xauth openssl
fi

# The launcher runs from a copy, so a self-update replaces that copy and not the build output.
dotnet build "$root/src" -nologo -v q
cp "$root"/src/bin/Debug/net48/VelnoLin.exe* "$state/launcher/"
mcs -nologo -out:"$stubs/game/otc/ObdeviaOnline.exe" "$stubs/ObdeviaOnline.cs"
if $self_update; then
    dotnet build "$root/src" -nologo -v q -p:Version=1.0.1 -o "$state/update"
    export LAUNCHER_EXE="$state/update/VelnoLin.exe" LAUNCHER_VERSION=1.0.1
fi

grep -q 'game-portal.example' /etc/hosts || echo '127.0.0.1 game-portal.example game-site.example' >> /etc/hosts
if [ ! -e "$state/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=game-portal.example \
        -addext 'subjectAltName=DNS:game-portal.example,DNS:game-site.example' \
        -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
fi
# cert-sync drops a new certificate whose subject's hashed file already holds an older one.
rm -f "${XDG_CONFIG_HOME:-$HOME/.config}/.mono/new-certs/Trust/$(openssl x509 -subject_hash -noout -in "$state/cert.pem").0"
cert-sync --quiet --user "$state/cert.pem"

python3 "$stubs/server.py" "$state/cert.pem" "$state/key.pem" 2>>"$STUB_LOG_DIR/server.log" &
server=$!
trap 'kill $server 2>/dev/null' EXIT

# The installer's uninstall key (LauncherConfig.InstallerUninstallKey), for the current user.
csharp -e 'using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{OBDEVIA-ONLINE-REALCORE-1511}}_is1")) key.SetValue("InstallLocation", "'"$game"'");'

if [ -z "${DISPLAY:-}" ]; then
    Xvfb :77 -screen 0 1920x1080x24 >/dev/null 2>&1 &
    trap 'kill $server 2>/dev/null; kill '$!' 2>/dev/null' EXIT
    export DISPLAY=:77
    sleep 1
fi

echo "Game folder: $game; logs in $STUB_LOG_DIR"
PATH="$stubs/bin:$PATH" MONO_IOMAP=all mono "$state/launcher/VelnoLin.exe"
# A self-updated copy goes on after the first process exits; wait for it too.
while pgrep -f "$state/launcher/VelnoLin.exe" >/dev/null; do sleep 1; done
