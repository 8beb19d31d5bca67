#!/usr/bin/env bash
# Stand-in for the update server: builds the new program's stand-in and serves this folder on 127.0.0.1:8765.
set -e
cd "$(dirname "$0")"
mcs -nologo -target:winexe -r:System.Windows.Forms -out:NewVersion.exe NewVersion.cs
exec python3 -m http.server 8765 --bind 127.0.0.1
