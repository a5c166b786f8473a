#!/usr/bin/env bash
# Builds BarBeatTracker for a 32-bit Mono and runs it:
#   ./build.sh test                          the tests
#   ./build.sh example [sampleRate] [toneHz] the example
# Installs what a clean machine lacks (as root, with apt). The i386 Mono runtime is unpacked into
# .mono32/, since it cannot be installed beside the machine's own Mono.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
RT=$ROOT/.mono32
PKGS="mono-devel libc6:i386 zlib1g:i386 libgssapi-krb5-2:i386"
case "$(uname -m)" in
    aarch64) PKGS="$PKGS gcc-i686-linux-gnu qemu-user"; CC32=(i686-linux-gnu-gcc); MONO=(qemu-i386 "$RT/usr/bin/mono-sgen") ;;
    *) PKGS="$PKGS gcc-multilib"; CC32=(gcc -m32); MONO=("$RT/usr/bin/mono-sgen") ;;
esac

if ! dpkg -s $PKGS > /dev/null 2>&1; then
    dpkg --add-architecture i386
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $PKGS
fi
if [ ! -x "$RT/usr/bin/mono-sgen" ]; then
    rm -rf "$RT"
    mkdir -p "$RT/deb"
    (cd "$RT/deb" && apt-get download mono-runtime-sgen:i386 mono-runtime-common:i386)
    for deb in "$RT"/deb/*.deb; do dpkg -x "$deb" "$RT"; done
fi
sed "s|\$mono_libdir|$RT/usr/lib|g" "$RT/etc/mono/config" > "$RT/config"
export MONO_CONFIG=$RT/config

mkdir -p "$RT/lib"
"${CC32[@]}" -shared -fPIC -O2 -Wall -o "$RT/lib/libmsvcp140.so" stubs/msvcp140/msvcp140.c

run() { "${MONO[@]}" --debug "$@"; }

case "${1:-test}" in
    test)
        dotnet build tests/BarBeatTracker.Tests -c Debug -nologo -v q
        OUT=tests/BarBeatTracker.Tests/bin/Debug/net48
        cp "$RT/lib/libmsvcp140.so" "$OUT/"
        RUNNER=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.x86.exe
        status=0
        run "$RUNNER" "$OUT/BarBeatTracker.Tests.dll" -noshadow -appdomains denied -xml "$OUT/results.xml" || status=$?
        passed=$(grep -o 'result="Pass"' "$OUT/results.xml" | wc -l || true)
        failed=$(grep -o 'result="Fail"' "$OUT/results.xml" | wc -l || true)
        echo "$passed passed, $failed failed"
        exit $status
        ;;
    example)
        dotnet build example -c Debug -nologo -v q
        OUT=example/bin/Debug/net48
        cp "$RT/lib/libmsvcp140.so" "$OUT/"
        shift
        run "$OUT/BarBeatTracker.Example.exe" "$@"
        ;;
    *)
        echo "usage: ./build.sh test | example [sampleRate] [toneHz]" >&2
        exit 2
        ;;
esac
