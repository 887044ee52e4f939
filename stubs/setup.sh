# Sourced: starts PostgreSQL and the NAV stand-in, loads the schema and the demo data.
stubs=$(dirname "${BASH_SOURCE[0]}")
service postgresql start &>/dev/null || { rm -f /var/run/postgresql/.s.PGSQL.5432.lock; service postgresql start >/dev/null; }
su postgres -c 'createuser -s root' 2>/dev/null
createdb onlineszamla 2>/dev/null && psql -q onlineszamla -f "$stubs/../src/schema.sql"
psql -q onlineszamla -f "$stubs/demo.sql"
node "$stubs/nav.js" 8090 demo demo-jelszo 0123456789abcdef >"$stubs/nav.log" 2>&1 &
NAV_PID=$!
export ONLINESZAMLA_DB="Host=/var/run/postgresql;Database=onlineszamla"
