#!/usr/bin/env bash
# Builds everything and runs the tests on a clean checkout: installs what the machine lacks,
# builds the solution, starts the stand-ins the tests need, runs the tests under Mono in a
# virtual X display, and stops what it started.
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)

need=()
for pair in mono:mono-devel xvfb-run:xvfb xauth:xauth mariadbd:mariadb-server socat:socat gcc:gcc; do
    command -v "${pair%%:*}" >/dev/null || need+=("${pair#*:}")
done
if [ ${#need[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${need[@]}"
fi

dotnet build AccessControl.sln

# The native stand-ins (card readers, port list), named as the DllImports name them, beside each program.
for out in tests/bin/Debug/net48; do
    gcc -shared -fPIC -o "$out/dcrf32.dll" stubs/native/dcrf32.c
    gcc -shared -fPIC -o "$out/mwrf32.dll" stubs/native/mwrf32.c
    gcc -shared -fPIC -o "$out/winspool.drv" stubs/native/winspool.c
done

run=$root/.run
rm -rf "$run" && mkdir -p "$run"
pids=()
cleanup() { for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done; wait 2>/dev/null || true; }
trap cleanup EXIT

wait_port() {
    for _ in $(seq 1 100); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.2
    done
    echo "nothing listens on port $1" >&2
    return 1
}

# SQL Server stand-in on a new database made from sql/schema.sql.
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 "$run/door.db" sql/schema.sql > "$run/sqlserver.log" 2>&1 &
pids+=($!)
wait_port 14330

# MariaDB on a private data folder, with the database door, its user and the schema.
mariadb-install-db --no-defaults --user=root --datadir="$run/mysql" --auth-root-authentication-method=normal > "$run/mysql-install.log" 2>&1
mariadbd --no-defaults --user=root --datadir="$run/mysql" --socket="$run/mysql.sock" --pid-file="$run/mysql.pid" \
    --port=13306 --bind-address=127.0.0.1 --skip-name-resolve --skip-log-bin > "$run/mysql.log" 2>&1 &
pids+=($!)
wait_port 13306
mariadb --no-defaults -uroot --socket="$run/mysql.sock" -e "CREATE DATABASE door;
    CREATE USER 'door'@'%' IDENTIFIED BY 'door123'; GRANT ALL ON door.* TO 'door'@'%';"
mariadb --no-defaults -uroot --socket="$run/mysql.sock" door < sql/schema.sql

# The modem-line shim lets Mono's SerialPort open the pseudo-terminals socat links to the
# controller stand-in (the tests start both).
gcc -shared -fPIC -o "$run/libmodemlines.so" stubs/native/modemlines.c -ldl
export LD_PRELOAD=$run/libmodemlines.so

export MONO_IOMAP=all
xvfb-run -a dotnet test tests/Tests.csproj --no-build
