#!/bin/bash
# Runs the program round by round against PostgreSQL and the NAV stand-in and checks what it did.
cd "$(dirname "$0")/.." || exit 2
. stubs/setup.sh
trap 'kill $NAV_PID' EXIT
dotnet build src -v q -nologo >/dev/null || exit 1
passed=0 failed=0
q() { psql -tAq onlineszamla -c "$1"; }
check() { if [ "$2" = "$3" ]; then ((passed++)); else ((failed++)); echo "FAILED: $1: $2"; fi; }
round() {
  rm -rf XML
  src/bin/Debug/net10.0/OnlineSzamla >out.txt 2>&1 &
  for _ in {1..60}; do grep -q 'Jelenlét jelző' out.txt || ! kill -0 $! && break; sleep 1; done 2>/dev/null
  sleep 2
  kill $! 2>/dev/null
  ended=$?
}

round
check 'invoices sent, results fetched' "$(q "select string_agg(szamlaszam || allapot, ' ' order by szamlaszam) from szamla where tranzakcio > ''")" 'A-1DONE A-2ABORTED'
check 'supplier invoice stored' "$(q "select szallito_adoszam || '/' || szamlaszam from szallitoi_szamla")" 12345676/A-1
check 'partner tax numbers checked' "$(q "select string_agg(adoszam || ervenyes, ' ' order by adoszam) from partner")" '11111112-2-41false 12345676-2-41true'
check 'round logged with the owner' "$(q "select count(*) from naplo where adoszam = '12345676' and uzenet like '%indul'")" 1
check 'heartbeat' "$(q 'select count(mukodes) from program_allapot')" 1

round
check 'round skipped while one runs' "$(grep -c 'Az indítás nem lehetséges' out.txt)" 1

q "update program_allapot set kommunikacio_kezdet = null; update nav_parameter set password = 'rossz'; insert into szamla values ('A-3', '<x/>')"
round
check 'send step prints the NAV message' "$(grep -A1 'küldése indul' out.txt | grep -c Helytelen)" 1
check 'supplier step prints the NAV message' "$(grep -A1 'fogadása indul' out.txt | grep -c Helytelen)" 1
check 'error file' "$(grep -l INVALID_SECURITY_USER XML/error_*.xml | wc -l)" 1
check 'tax number step exception logged' "$(q "select count(*) || '/' || count(adoszam) from naplo where uzenet like '%WebException%'")" 2/1

ONLINESZAMLA_DB='Host=/var/run/postgresql;Database=nincs' round
check 'missing database ends the program' "$(grep -c 'does not exist' out.txt) $ended" '1 1'

q 'truncate tulajdonos'
round
check 'no owner is logged and ends the program' "$(q "select count(*) from naplo where uzenet like 'ArgumentOutOfRange%'") $ended" '1 1'

echo "$passed passed, $failed failed"
((failed == 0))
