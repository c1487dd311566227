#!/usr/bin/env bash
# Prepara a máquina para run.sh e test.sh: instala o que falta (Debian), gera o locale pt_BR,
# sobe o PostgreSQL, cria o papel belvebex e o banco "$1" se não existem, carrega db/schema.sql
# no banco ainda vazio e compila "$2" (projeto).
set -euo pipefail
faltam=""
for pacote in mono-devel libgdiplus xvfb xauth locales openssl; do
    dpkg -s "$pacote" >/dev/null 2>&1 || faltam="$faltam $pacote"
done
if [ -n "$faltam" ]; then
    apt-get update -q >/dev/null
    DEBIAN_FRONTEND=noninteractive apt-get install -yq $faltam >/dev/null
fi
if ! locale -a | grep -qi '^pt_BR.utf8$'; then
    grep -q '^pt_BR.UTF-8' /etc/locale.gen || echo 'pt_BR.UTF-8 UTF-8' >> /etc/locale.gen
    locale-gen >/dev/null
fi
read -r versao cluster _ < <(pg_lsclusters -h | head -n 1)
pg_ctlcluster "$versao" "$cluster" start >/dev/null 2>&1 || true
until runuser -u postgres -- pg_isready -q; do sleep 1; done
sql() { runuser -u postgres -- psql -qtAX "$@"; }
[ -n "$(sql -c "select 1 from pg_roles where rolname = 'belvebex'")" ] || sql -c "create role belvebex login password 'belvebex'"
[ -n "$(sql -c "select 1 from pg_database where datname = '$1'")" ] || sql -c "create database $1 owner belvebex"
export PGPASSWORD=belvebex
if [ -z "$(psql -h localhost -U belvebex -d "$1" -qtAX -c "select to_regclass('coml_cte')")" ]; then
    psql -h localhost -U belvebex -d "$1" -q -v ON_ERROR_STOP=1 -f db/schema.sql >/dev/null
fi
dotnet build "$2" -nologo -v q
