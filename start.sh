#!/usr/bin/env bash
# Builds and starts the program under Mono with the stand-ins from stubs/: a registry folder that
# says workstation, a spooler holding that edition's four names and a system folder holding a
# file for each pattern that the cleanup deletes, all copied to a new scratch folder each time.
set -e
cd "$(dirname "$0")"
dotnet build src --nologo -v q
scratch=$(mktemp -d)
cp -r stubs/registry stubs/spooler.txt stubs/system "$scratch"
echo "Stand-in registry, spooler and system folder: $scratch"
MONO_IOMAP=all MONO_REGISTRY_PATH="$scratch/registry" BUERMV_SPOOLER="$scratch/spooler.txt" \
    SYSTEM_DIRECTORY="$scratch/system" mono src/bin/Debug/net48/BlackIce_14_Cleanup.exe
