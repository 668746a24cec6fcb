#!/usr/bin/env bash
# Starts SelreTo.exe here: builds it and the user32 stand-in (stubs/user32.c), then runs it with mono
# on the current X display ($DISPLAY), with MONO_IOMAP=all. Arguments go to the program.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "$top/stubs/bin"
gcc -shared -fPIC -o "$top/stubs/bin/libuser32.so" "$top/stubs/user32.c"
dotnet build "$top/src/SelreTo.csproj" -nologo -v q
export LD_LIBRARY_PATH="$top/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all
exec mono "$top/src/bin/Debug/net48/SelreTo.exe" "$@"
