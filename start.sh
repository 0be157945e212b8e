#!/usr/bin/env bash
# Starts the band in the host stand-in, with the feed stand-in on 127.0.0.1:8765.
set -e
cd "$(dirname "$0")"
dotnet build stubs/Host/Host.csproj -nologo -v q
python3 -m http.server 8765 --bind 127.0.0.1 --directory stubs/feeds &
trap 'kill $!' EXIT
config="${XDG_CONFIG_HOME:-$HOME/.config}/RSSbar"
mkdir -p "$config"
cp -n 002_SampleBars/src/SampleBars/Config.xml 002_SampleBars/src/SampleBars/RSSbar.opml "$config/"
MONO_IOMAP=all mono stubs/Host/bin/Debug/net48/Host.exe
