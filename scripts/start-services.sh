#!/usr/bin/env bash
# Installs what the library needs on Debian (Mono, libgdiplus, MariaDB, wkhtmltopdf), starts
# MariaDB with the database of src/db/schema.sql, and starts the stand-in server of
# stubs/SunatServer at the port and with the API credentials of src/app.config.
set -euo pipefail
cd "$(dirname "$0")/.."

faltan=()
for paquete in mono-complete libgdiplus mariadb-server wkhtmltopdf; do
    dpkg -s "$paquete" >/dev/null 2>&1 || faltan+=("$paquete")
done
if [ ${#faltan[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${faltan[@]}" >/dev/null
fi

if ! mysqladmin ping >/dev/null 2>&1; then
    service mariadb start >/dev/null
    for _ in $(seq 30); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS gartalio;
CREATE USER IF NOT EXISTS 'gartalio'@'localhost' IDENTIFIED BY 'gartalio';
CREATE USER IF NOT EXISTS 'gartalio'@'127.0.0.1' IDENTIFIED BY 'gartalio';
GRANT ALL PRIVILEGES ON gartalio.* TO 'gartalio'@'localhost';
GRANT ALL PRIVILEGES ON gartalio.* TO 'gartalio'@'127.0.0.1';
SQL
mysql -uroot gartalio < src/db/schema.sql

ajuste() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" src/app.config; }
puerto=$(ajuste sunat_url_base | sed 's/.*:\([0-9]*\)$/\1/')
if ! (exec 3<>"/dev/tcp/127.0.0.1/$puerto") 2>/dev/null; then
    dotnet build stubs/SunatServer/SunatServer.csproj -c Release -o stubs/SunatServer/bin/servidor -nologo -v q >/dev/null
    nohup mono stubs/SunatServer/bin/servidor/SunatServer.exe "$puerto" "$(ajuste api_consulta_client_id)" "$(ajuste api_consulta_client_secret)" \
        > "${TMPDIR:-/tmp}/sunat-server.log" 2>&1 &
    for _ in $(seq 30); do (exec 3<>"/dev/tcp/127.0.0.1/$puerto") 2>/dev/null && break; sleep 1; done
fi
echo "MariaDB y el servidor sustituto (puerto $puerto) listos"
