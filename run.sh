#!/usr/bin/env bash
# bash run.sh test      builds everything and runs the tests
# bash run.sh example   builds everything and runs the example program against the stand-ins
# On a clean checkout: installs what the machine lacks, builds the solution and the native
# stand-ins, starts the stand-ins the run needs, runs it under Mono, and stops what it started.
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)
mode=${1:-test}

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
for out in tests/bin/Debug/net48 examples/bin/Debug/net48; do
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

# SQL Server stand-in on a new database made from sql/schema.sql (and, for the example, its rows).
data=()
[ "$mode" = example ] && data=(examples/example-data.sql)
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 "$run/door.db" sql/schema.sql "${data[@]}" > "$run/sqlserver.log" 2>&1 &
pids+=($!)
wait_port 14330
export MONO_IOMAP=all

if [ "$mode" = example ]; then
    # A controller of version 2503 that wants the login stored in sTerminal.
    dotnet stubs/Controller/bin/Debug/net10.0/Controller.dll 15000 2503 admin 123456 > "$run/controller.log" 2>&1 &
    pids+=($!)
    wait_port 15000
    (cd examples/bin/Debug/net48 && mono Example.exe 127.0.0.1 15000 10001)
    exit
fi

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

xvfb-run -a dotnet test tests/Tests.csproj --no-build
