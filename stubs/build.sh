#!/bin/sh
# Builds the stand-ins (libQMSL_MSVC10R.so, libserialshim.so, fastboot.exe and, when its project
# exists, PhoneStandIn) into OUTDIR.  Usage: stubs/build.sh OUTDIR
set -e
[ -n "$1" ] || { echo "usage: $0 OUTDIR" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"
OUTDIR=$(cd "$1" && pwd)
gcc -std=c99 -Wall -shared -fPIC -O2 -o "$OUTDIR/libQMSL_MSVC10R.so" "$here/qmsl/QMSL_MSVC10R.c"
gcc -std=c99 -Wall -shared -fPIC -O2 -o "$OUTDIR/libserialshim.so" "$here/serialshim/serialshim.c" -ldl
cp "$here/fastboot.exe" "$OUTDIR/fastboot.exe"
chmod +x "$OUTDIR/fastboot.exe"
if [ -f "$here/PhoneStandIn/PhoneStandIn.csproj" ]; then
    dotnet build "$here/PhoneStandIn/PhoneStandIn.csproj" -nologo -v q -o "$OUTDIR/PhoneStandIn"
fi
