#!/usr/bin/env bash
# Abre o envio de CT-e: ./run.sh EMPRESA FILIAL USUARIO SESSAO (ex.: ./run.sh 1 1 7 belvebex).
# Sem empresa no banco, carrega a de exemplo (db/exemplo.sql). Sem DISPLAY, abre no Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
./prepara.sh belvebex src/QuavoVex.csproj
export PGPASSWORD=belvebex LANG=pt_BR.UTF-8 PATH="$PWD/stubs:$PATH"
banco() { psql -h localhost -U belvebex -d belvebex -qtAX "$@"; }
[ -n "$(banco -c "select 1 from sist_empresa limit 1")" ] || banco -v ON_ERROR_STOP=1 -f db/exemplo.sql >/dev/null
stubs/certificado.sh "$(banco -v e="$1" -v f="$2" <<< "select cnpj from sist_empresa where empresa = :'e' and filial = :'f'")"
if [ -n "${DISPLAY:-}" ]; then
    exec mono src/bin/Debug/net48/QuavoVex.exe "$@"
fi
exec xvfb-run -a mono src/bin/Debug/net48/QuavoVex.exe "$@"
