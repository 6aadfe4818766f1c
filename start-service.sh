#!/usr/bin/env bash
# Builds the service and starts it under mono-service with the sample configuration
# (ClassicService/sossvr.prp, copied beside ClassicService.exe). Stop it with:
#   kill $(cat ClassicService/bin/Debug/net48/classicservice.lock)
set -e
cd "$(dirname "$0")"
dotnet build ClassicService/ClassicService.csproj -nologo -v q
cd ClassicService/bin/Debug/net48
mono-service -l:classicservice.lock -d:. ClassicService.exe
echo "ClassicService started; log: $PWD/sossvr.log"
echo "stop it with: kill \$(cat $PWD/classicservice.lock)"
