#!/usr/bin/env bash
# Sets up this machine to run the launcher against the stand-ins (development/CI machines only):
# the portal/patch/guard stand-in (local CA, /etc/hosts, server on 127.0.0.1:443), the launcher's
# build copied into its game folder (game/ at the top of the checkout), and there the game client
# stand-in with its connect.ini; then the Discord IPC stand-in. Run as root from any folder;
# running it again does no harm.
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
TOP="$(cd "$HERE/.." && pwd)"
GAME="$TOP/game"
export XDG_RUNTIME_DIR="${XDG_RUNTIME_DIR:-/tmp/rallalio-run}"

bash "$HERE/setup-portal.sh"
dotnet build "$TOP/src/RallaLio.csproj" -c Release -nologo -v q
mkdir -p "$GAME"
cp -f "$TOP/src/bin/Release/net48/"* "$GAME/"
bash "$HERE/setup-game-discord.sh" "$GAME"
echo "setup: launcher in $GAME; start it with XDG_RUNTIME_DIR=$XDG_RUNTIME_DIR MONO_IOMAP=all"
