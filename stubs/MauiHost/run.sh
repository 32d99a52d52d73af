#!/usr/bin/env bash
# Starts 002_SolteDex in the MAUI platform stand-in: the page as text, commands on stdin (help).
# Settings: [--prefs <folder>] [--gps <lat>,<lon>] [--photo <image file>]
set -e
cd "$(dirname "$0")/../.."
out=$(dotnet build stubs/MauiHost/MauiHost.csproj -v q -nologo 2>&1) || { echo "$out" >&2; exit 1; }
exec dotnet stubs/MauiHost/bin/Debug/net10.0/MauiHost.dll "$@"
