#!/usr/bin/env bash
# Builds the launcher, the stand-in game and the tests, starts the site stand-in on an empty
# folder that the tests fill, runs the tests under mono with a display from Xvfb, and stops the
# site after. Run as root (the site stand-in needs it).
set -e
cd "$(dirname "$0")/.."
dotnet build tests/FenraRio.Tests -nologo -v q
work=$(mktemp -d)
trap 'bash stubs/site/start.sh stop; rm -rf "$work"' EXIT
export FENRARIO_SITE_DIR="$work/site" XDG_DATA_HOME="$work/data"
mkdir -p "$FENRARIO_SITE_DIR"
bash stubs/site/start.sh "$FENRARIO_SITE_DIR"
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
set +e
xvfb-run -a -s "-screen 0 1280x800x24" mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/FenraRio.Tests/bin/Debug/net48/FenraRio.Tests.dll -noshadow -parallel none | tee "$work/out.txt"
status=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\).*/\1 \2 \3/p' "$work/out.txt" | tail -1 |
    { read total errors failed && echo "$((total - failed)) passed, $((failed + errors)) failed"; }
exit $status
