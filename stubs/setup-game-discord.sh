#!/usr/bin/env bash
# Stand-ins for the game client and for the chat client's rich-presence IPC server, used only on
# development/CI machines. Builds both, puts the game stand-in and a connect.ini pointing at
# 127.0.0.1 into the game folder, and (re)starts the IPC stand-in in the background.
# Run from any folder; running it again does no harm.
#
# Usage: stubs/setup-game-discord.sh GAME_DIR
# Env: XDG_RUNTIME_DIR (socket folder; default /tmp/rallalio-run, created), DISCORD_STUB_LOG
# (activity log, default stubs/discord/state/activity.log).
# The launcher must run with the same XDG_RUNTIME_DIR, since its presence library looks for
# $XDG_RUNTIME_DIR/discord-ipc-0 first (and for /temp/discord-ipc-0 when no temp variable is set).
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
GAME_SRC="$HERE/game"
IPC_SRC="$HERE/discord"
STATE="$IPC_SRC/state"

say() { echo "setup-game-discord: $*"; }

if [ $# -lt 1 ] || [ -z "$1" ]; then
    echo "usage: $0 GAME_DIR" >&2
    exit 2
fi
GAME_DIR="$1"

if [ -z "${XDG_RUNTIME_DIR:-}" ]; then
    export XDG_RUNTIME_DIR=/tmp/rallalio-run
fi
mkdir -p "$XDG_RUNTIME_DIR" "$STATE" "$GAME_DIR"
chmod 700 "$XDG_RUNTIME_DIR" 2>/dev/null || true
SOCKET="$XDG_RUNTIME_DIR/discord-ipc-0"

# 1. Build both.
say "building"
dotnet build "$GAME_SRC/Game.csproj" -c Release -nologo -v q
dotnet build "$IPC_SRC/Discord.csproj" -c Release -nologo -v q
GAME_OUT="$GAME_SRC/bin/Release/net48"
IPC_DLL="$IPC_SRC/bin/Release/net10.0/DiscordStub.dll"

# 2. The game stand-in and connect.ini. Copied under a temporary name and renamed, so a copy
# that is running keeps its own file.
for f in GrandFantasia.exe GrandFantasia.exe.config; do
    if [ -f "$GAME_OUT/$f" ]; then
        cp "$GAME_OUT/$f" "$GAME_DIR/$f.tmp"
        mv -f "$GAME_DIR/$f.tmp" "$GAME_DIR/$f"
    fi
done
if [ ! -e "$GAME_DIR/connect.ini" ]; then
    printf '[Server]\r\nIP=127.0.0.1\r\nPort=6543\r\n' > "$GAME_DIR/connect.ini"
fi
say "game stand-in in $(cd "$GAME_DIR" && pwd)"

# 3. Stop the IPC stand-in started by an earlier run (only if that pid is still ours).
if [ -f "$STATE/stub.pid" ]; then
    old="$(cat "$STATE/stub.pid")"
    if [ -n "$old" ] && grep -qs DiscordStub.dll "/proc/$old/cmdline"; then
        say "stopping the previous stand-in ($old)"
        kill "$old" 2>/dev/null || true
        for _ in $(seq 50); do
            [ -d "/proc/$old" ] || break
            sleep 0.1
        done
        kill -9 "$old" 2>/dev/null || true
    fi
    rm -f "$STATE/stub.pid"
fi
rm -f "$SOCKET"

# 4. Start it and wait for its socket.
nohup dotnet "$IPC_DLL" < /dev/null > "$STATE/stub.log" 2>&1 &
echo $! > "$STATE/stub.pid"
for _ in $(seq 200); do
    [ -S "$SOCKET" ] && break
    if ! [ -d "/proc/$(cat "$STATE/stub.pid")" ]; then
        cat "$STATE/stub.log" >&2
        say "the IPC stand-in exited" >&2
        exit 1
    fi
    sleep 0.1
done
if ! [ -S "$SOCKET" ]; then
    say "no socket at $SOCKET after 20 s" >&2
    exit 1
fi
say "IPC stand-in pid $(cat "$STATE/stub.pid"), log $STATE/stub.log"
say "socket $SOCKET"
say "run the launcher with XDG_RUNTIME_DIR=$XDG_RUNTIME_DIR"
