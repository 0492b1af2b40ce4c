#!/bin/sh
# Start script for the LDAP stand-in: Debian's slapd on 127.0.0.1:<port> with the AD attributes of ad.schema, under dc=example,dc=com
# (rootdn cn=admin,dc=example,dc=com, password secret), the users of <ldif> loaded at first start, data in <dir>.
# usage: sh stubs/ldap/start.sh <port> <dir> <ldif>; runs in the foreground: stop it with kill.
set -e
port=$1 dir=$2 ldif=$3
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$dir/data"
cat > "$dir/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include $here/ad.schema
pidfile $dir/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "dc=example,dc=com"
rootdn "cn=admin,dc=example,dc=com"
rootpw secret
directory $dir/data
CONF
if [ ! -e "$dir/data/data.mdb" ]; then
  { printf 'dn: dc=example,dc=com\nobjectClass: dcObject\nobjectClass: organization\ndc: example\no: example\n\n'; cat "$ldif"; } | slapadd -q -f "$dir/slapd.conf"
fi
exec slapd -h "ldap://127.0.0.1:$port/" -f "$dir/slapd.conf" -d 0
