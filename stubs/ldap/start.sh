#!/usr/bin/env bash
# Starts the stand-in of eDirectory (slapd with slapd.conf and directory.ldif) on 127.0.0.1:$1, its database in $2,
# in the foreground until stopped.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=$1 dir=$2
mkdir -p "$dir"
sed "s#@DIR@#$dir#g" "$here/slapd.conf" > "$dir/slapd.conf"
slapadd -q -f "$dir/slapd.conf" -l "$here/directory.ldif"
exec slapd -f "$dir/slapd.conf" -h "ldap://127.0.0.1:$port/" -d 0
