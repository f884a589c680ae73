#!/usr/bin/env bash
# Builds the launcher, the stand-ins and the tests, and runs the tests under Mono in a virtual X
# display: with a fresh data folder (Mono's LocalApplicationData) and registry, the windows drawn
# at 1.5 times their layout, and the feed stand-in's certificate trusted.
set -euo pipefail
cd "$(dirname "$0")/.."
python3 stubs/feed/serve.py --cert
cert-sync --user stubs/feed/localhost.crt > /dev/null
export XDG_DATA_HOME="$(mktemp -d)" MONO_REGISTRY_PATH="$(mktemp -d)" OCEANDRIVE_TEST_DPI=144
xvfb-run -a dotnet test tests
