#!/usr/bin/env bash
# Installs what is missing from Debian's packages and starts the servers that the example and the
# tests use, each on 127.0.0.1 and only if it is not running yet (README.md names them).
set -eu
cd "$(dirname "$0")/.."
RUNDIR=/tmp/norroZo

packages="mono-devel libmono-system-net-http4.0-cil libmono-system-drawing4.0-cil libgdiplus postgresql
  python3-aiosmtpd python3-pyftpdlib nginx"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing
fi
command -v dotnet >/dev/null || { echo "dotnet SDK missing: install it first" >&2; exit 1; }
mkdir -p "$RUNDIR"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() { for _ in $(seq 50); do listening "$1" && return 0; sleep 0.2; done; echo "$2 does not start" >&2; exit 1; }

# PostgreSQL: the first cluster, with the norrozo role and database, loaded with src/schema.sql.
if ! listening 5432; then
    read -r version cluster _ < <(pg_lsclusters -h)
    pg_ctlcluster "$version" "$cluster" start
    wait_for 5432 PostgreSQL
fi
psql_admin() { su postgres -c "psql -q -tA -c \"$1\""; }
[ "$(psql_admin "SELECT 1 FROM pg_roles WHERE rolname = 'norrozo'")" = 1 ] || psql_admin "CREATE ROLE norrozo LOGIN PASSWORD 'norrozo'"
[ "$(psql_admin "SELECT 1 FROM pg_database WHERE datname = 'norrozo'")" = 1 ] || psql_admin "CREATE DATABASE norrozo OWNER norrozo"
PGOPTIONS="--client-min-messages=warning" PGPASSWORD=norrozo psql -q -h 127.0.0.1 -U norrozo -d norrozo -f src/schema.sql

# The servers below run in $RUNDIR, which stays when a checkout goes.
repo="$PWD"
cd "$RUNDIR"

# SMTP gateway (aiosmtpd): each mail lands as one file in $RUNDIR/mail/new.
if ! listening 2525; then
    setsid /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$RUNDIR/mail" > "$RUNDIR/smtp.log" 2>&1 < /dev/null &
    wait_for 2525 "The SMTP gateway"
fi

# FTP server (pyftpdlib): user norrozo, password norrozo, root $RUNDIR/ftp, writable.
if ! listening 2121; then
    mkdir -p "$RUNDIR/ftp"
    setsid /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2121 -w -d "$RUNDIR/ftp" -u norrozo -P norrozo > "$RUNDIR/ftp.log" 2>&1 < /dev/null &
    wait_for 2121 "The FTP server"
fi

# Parent and secure backup services (nginx, stubs/nginx.conf): ports 8081 and 8082, serving
# $RUNDIR/parent and $RUNDIR/backup.
if ! listening 8081; then
    mkdir -p "$RUNDIR/parent" "$RUNDIR/backup"
    setsid nginx -p "$RUNDIR/" -c "$repo/stubs/nginx.conf" > "$RUNDIR/nginx.log" 2>&1 < /dev/null &
    wait_for 8081 "nginx"
fi
