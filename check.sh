#!/usr/bin/env bash
# Builds everything and runs the tests on a clean checkout: installs what the machine lacks,
# builds the solution, runs the tests under Mono in a virtual X display.
set -euo pipefail
cd "$(dirname "$0")"

need=()
for pair in mono:mono-devel xvfb-run:xvfb xauth:xauth; do
    command -v "${pair%%:*}" >/dev/null || need+=("${pair#*:}")
done
if [ ${#need[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${need[@]}"
fi

dotnet build AccessControl.sln

export MONO_IOMAP=all
xvfb-run -a dotnet test tests/Tests.csproj --no-build
