#!/usr/bin/env bash
# VelriNor commands: ./run.sh test | server | console | agent
set -euo pipefail
cd "$(dirname "$0")"

export VELRINOR_DB_USER=${VELRINOR_DB_USER:-velrinor}
export VELRINOR_DB_PASSWORD=${VELRINOR_DB_PASSWORD:-velrinor}
export VELRINOR_DB_NAME=${VELRINOR_DB_NAME:-velrinor}

# Installs PostgreSQL from Debian's packages when missing, starts a cluster and creates the role and database.
ensure_postgres() {
  if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
  fi
  local ver
  ver=$(ls /usr/lib/postgresql | sort -n | tail -1)
  pg_lsclusters -h | grep -q "^$ver main" || pg_createcluster "$ver" main >/dev/null
  pg_ctlcluster "$ver" main start 2>/dev/null || true
  for _ in $(seq 1 30); do pg_isready -q -h localhost && break; sleep 1; done
  local psql=(su postgres -c)
  "${psql[@]}" "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname='$VELRINOR_DB_USER'\"" | grep -q 1 ||
    "${psql[@]}" "psql -qc \"CREATE ROLE $VELRINOR_DB_USER LOGIN CREATEDB PASSWORD '$VELRINOR_DB_PASSWORD'\""
  "${psql[@]}" "psql -qtAc \"SELECT 1 FROM pg_database WHERE datname='$VELRINOR_DB_NAME'\"" | grep -q 1 ||
    "${psql[@]}" "createdb -O $VELRINOR_DB_USER $VELRINOR_DB_NAME"
}

case "${1:-}" in
  test)
    ensure_postgres
    dotnet test VelriNor.slnx
    ;;
  server)
    # The server on https://localhost:5295 with the licence-service stand-in (stubs/) on 127.0.0.1:5399.
    ensure_postgres
    pgrep -f license_service_stand_in.py >/dev/null ||
      (python3 stubs/LicenseServiceStandIn/license_service_stand_in.py 5399 >/dev/null 2>&1 &)
    # Published, so that the portal's static assets stand in the server's web root as in production.
    dotnet publish VelriNor.Server.Host/VelriNor.Server.Host.csproj -c Release -o out/server --nologo -v quiet
    cd out/server && exec dotnet VelriNor.Server.Host.dll
    ;;
  console)
    # The desktop console; on a machine without a display it runs under Xvfb (Debian's xvfb, installed when missing).
    dotnet build VelriNor.Console/VelriNor.Console.csproj -c Release --nologo -v quiet
    if [ -z "${DISPLAY:-}" ]; then
      command -v xvfb-run >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq xvfb xauth >/dev/null; }
      exec xvfb-run -a -s "-screen 0 1400x900x24" dotnet run --project VelriNor.Console -c Release --no-build
    fi
    exec dotnet run --project VelriNor.Console -c Release --no-build
    ;;
  agent)
    # The agent against the server of `./run.sh server`: VelriNor.Agent.Service's install.json (that server's address and the enrolment
    # token of VelriNor.Server.Host/appsettings.json) in the agent's folder, and the server's pin from its pin file. Arguments after
    # `agent` override them (e.g. --Agent:ServerAddress=https://127.0.0.1:PORT --Agent:ServerPin=PIN for a test host).
    shift
    pin=/usr/share/VelriNor/Server/tls/server-pin.txt
    [ -f "$pin" ] || [ $# -gt 0 ] || { echo "no $pin: start the server first (./run.sh server)" >&2; exit 1; }
    install -D -m 600 VelriNor.Agent.Service/install.json /var/lib/velrinor/agent/install.json
    # PowerShell deployments run in pwsh off Windows: the PowerShell dotnet tool, installed when missing.
    export PATH="$PATH:$HOME/.dotnet/tools"
    command -v pwsh >/dev/null || dotnet tool install --global PowerShell --version 7.6.10 >/dev/null
    exec dotnet run --project VelriNor.Agent.Service/VelriNor.Agent.Service.csproj -- --Agent:ServerPin="$(cat "$pin" 2>/dev/null)" "$@"
    ;;
  *)
    echo "usage: ./run.sh test | server | console | agent" >&2
    exit 2
    ;;
esac
