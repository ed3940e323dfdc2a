#!/usr/bin/env bash
# Runs the stand-ins for a player's try (see README):
#   stubs/stand.sh start [publish options]   a fresh release of the stand-in game 1.0, then serves it
#   stubs/stand.sh next [publish options]    publishes 1.1 into the same servers
#   stubs/stand.sh serve [--port N]          serves what is published
set -e
cd "$(dirname "$0")/.."
dotnet build stubs/Stand -v q -nologo >/dev/null
# Run as built, so that relative paths are read from here, not from the project folder.
stand() { dotnet stubs/Stand/bin/Debug/net10.0/Stand.dll "$@"; }
what=$1; shift || true
case "$what" in
  start)
    rm -rf stubs/out
    stand game stubs/out/game-1.0 1.0
    stand publish stubs/out/game-1.0 1.0 --note-ru "Первый выпуск." --note-en "The first release." \
      --message-ru "Добро пожаловать на проверку." --message-en "Welcome to the test run." "$@"
    stand serve ;;
  next)
    stand game stubs/out/game-1.1 1.1
    stand publish stubs/out/game-1.1 1.1 --note-ru "Новый мир, новая музыка." --note-en "A new world, new music." "$@" ;;
  serve) stand serve "$@" ;;
  *) echo "usage: stubs/stand.sh start|next|serve [options]" >&2; exit 2 ;;
esac
