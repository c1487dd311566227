#!/usr/bin/env bash
# Compila e roda os testes (xunit no Mono, dentro do Xvfb) no banco belvebex_teste, recriado do
# db/schema.sql a cada vez. Termina com erro quando um teste falha.
set -euo pipefail
cd "$(dirname "$0")"
./prepara.sh belvebex_teste tests/QuavoVex.Tests/QuavoVex.Tests.csproj
export PGPASSWORD=belvebex LANG=pt_BR.UTF-8 PATH="$PWD/stubs:$PATH"
psql -h localhost -U belvebex -d belvebex_teste -q -v ON_ERROR_STOP=1 -f db/schema.sql >/dev/null
stubs/certificado.sh 11222333000181
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe \
    tests/QuavoVex.Tests/bin/Debug/net48/QuavoVex.Tests.dll -noshadow
