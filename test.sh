#!/usr/bin/env bash
# Runs the whole test suite against a private, throw-away PostgreSQL cluster.
# Installs Debian's postgresql when it is missing, starts a cluster in a temp directory on
# 127.0.0.1:${POS_TEST_PG_PORT:-55432}, exports POS_TEST_PG (a superuser connection string, so
# tests can create and drop their own databases), runs `dotnet test Belrorel.Pos.sln "$@"` and
# stops the cluster afterwards.
# Usage: bash test.sh [extra dotnet test arguments, e.g. --filter FullyQualifiedName~Infrastructure]
set -euo pipefail
cd "$(dirname "$0")"

port="${POS_TEST_PG_PORT:-55432}"
sudo=""
if [ "$(id -u)" != 0 ] && command -v sudo >/dev/null; then sudo="sudo"; fi

pg_bin() { ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1; }

if [ -z "$(pg_bin)" ] || [ ! -x "$(pg_bin)/initdb" ]; then
    echo "test.sh: installing postgresql with apt-get" >&2
    $sudo env DEBIAN_FRONTEND=noninteractive apt-get update -q
    $sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends postgresql
fi
bin="$(pg_bin)"

# PostgreSQL refuses to run as root, so root runs it as the `postgres` user.
as_pg() { "$@"; }
if [ "$(id -u)" = 0 ]; then
    id postgres >/dev/null 2>&1 || useradd --system --no-create-home --shell /usr/sbin/nologin postgres
    as_pg() { runuser -u postgres -- "$@"; }
fi

data="$(mktemp -d /tmp/pos-test-pg.XXXXXX)"
[ "$(id -u)" = 0 ] && chown postgres "$data"

stop_cluster() {
    as_pg "$bin/pg_ctl" -D "$data/db" -m fast -w stop >/dev/null 2>&1 || true
    rm -rf "$data"
}
trap stop_cluster EXIT

as_pg "$bin/initdb" -D "$data/db" -U postgres -A trust -E UTF8 --no-locale >/dev/null
as_pg "$bin/pg_ctl" -D "$data/db" -l "$data/log" -w \
    -o "-c listen_addresses=127.0.0.1 -c port=$port -c unix_socket_directories=$data -c fsync=off" start >/dev/null

export POS_TEST_PG="Host=127.0.0.1;Port=$port;Username=postgres;Database=postgres"
dotnet test Belrorel.Pos.sln "$@"
