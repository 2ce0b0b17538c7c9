#!/bin/sh
# Stand-in for csv2xml's update server: serves this folder, whose version.txt holds the newest
# published version, over HTTP on 127.0.0.1:8765 (the address in src/App.config).
cd "$(dirname "$0")" && exec python3 -m http.server 8765 --bind 127.0.0.1
