#!/usr/bin/env bash
# Starts LiteTrack under Mono with the phone's stand-ins of stubs/: the network services on this
# machine, the GPS replaying stubs/sample.nmea and the radio reporting a sample cell.
set -e
cd "$(dirname "$0")"
dotnet build src/LiteTrack.csproj -o out/app -nologo -v q
dotnet build stubs/Services/Services.csproj -o out/services -nologo -v q
port=${SERVICES_PORT:-8790}
mono out/services/Services.exe "$port" &
services=$!
trap 'kill $services' EXIT
export MONO_IOMAP=all
export SERVICES_URL=http://127.0.0.1:$port/
export GPS_NMEA_FILE=${GPS_NMEA_FILE:-$PWD/stubs/sample.nmea}
export RADIO_CELL=${RADIO_CELL:-12345,678,222,1}
cd out/app
mono LiteTrack.exe
