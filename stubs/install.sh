#!/usr/bin/env bash
# Installs what the adapter needs on Linux: the ODBC driver manager, and the stand-in for the
# Microsoft Access ODBC driver (access-odbc.c, on the SQLite3 ODBC driver) registered under the
# Access driver's name; creates the folder of the configuration and log files. Runs again harmlessly.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
sudo=$([ "$(id -u)" = 0 ] || echo sudo)

$sudo apt-get update -qq
DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq unixodbc unixodbc-dev libsqliteodbc libsqlite3-dev sqlite3 gcc >/dev/null

sqliteodbc=$(dirname "$(dpkg -L libsqliteodbc | grep '/libsqlite3odbc\.so$')")
library=/usr/local/lib/libmfcsaccessodbc.so
$sudo gcc -shared -fPIC -O2 -o "$library" "$here/access-odbc.c" \
    -Wl,--no-as-needed -L"$sqliteodbc" -l:libsqlite3odbc.so -Wl,-rpath,"$sqliteodbc" -lsqlite3 -ldl

printf '[Microsoft Access Driver (*.mdb, *.accdb)]\nDescription=MFCS Access driver stand-in on SQLite3\nDriver=%s\n' \
    "$library" | $sudo odbcinst -i -d -r >/dev/null

$sudo mkdir -p /usr/share/Cynevel/SimApi
