#!/usr/bin/env bash
# Starts both stand-ins with sample settings until Ctrl+C: the cloud API on https://localhost:8443,
# keeping what it receives under stubs/received/, and SQL Server on 127.0.0.1,14330 with user
# belmeren_agent, password stand-in-password and the user databases Sales, HR and Inventory.
# Trusts the stand-in's certificate first, so it needs root.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
bash "$here/make-cert.sh"
dotnet build "$here/CloudApi" -v q -nologo
dotnet build "$here/SqlServer" -v q -nologo
trap 'kill 0' EXIT
dotnet run --no-build --project "$here/CloudApi" -- --port 8443 --contentRoot "$here/CloudApi" \
    --cert "$here/cert/localhost.crt" --key "$here/cert/localhost.key" --data "$here/received" &
dotnet run --no-build --project "$here/SqlServer" -- --port 14330 --user belmeren_agent \
    --password stand-in-password --databases Sales,HR,Inventory &
wait
