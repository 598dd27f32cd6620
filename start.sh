#!/usr/bin/env bash
# Builds the program, starts a local prosody with the accounts alice (password alicepw) and bob
# (password bobpw), and starts the program; it asks for the login on its first run.
set -e
cd "$(dirname "$0")"
dotnet build src/Zim.csproj -nologo -v q
bash tests/prosody.sh
trap 'bash tests/prosody.sh stop' EXIT
mono src/bin/Debug/net48/Zim.exe
