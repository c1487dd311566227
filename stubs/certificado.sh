#!/bin/bash
# Substituto do certificado digital (e-CNPJ) da empresa: cria um certificado autoassinado com o
# CNPJ no titular e o põe, com a chave privada, no repositório "My" do usuário no Mono.
# Uso: certificado.sh CNPJ   (nada faz se já houver certificado com esse CNPJ)
cnpj="${1:?uso: certificado.sh CNPJ}"

existe()
{
    certmgr -list -c My 2>/dev/null | grep -q "Subject Name:.*$cnpj"
}

quieto()
{
    local saida
    saida=$("$@" 2>&1) || { echo "$saida" >&2; exit 1; }
}

# O X509Store do Mono 6.8 perde a chave (HasPrivateKey false) quando D, P, Q, DP, DQ ou InverseQ
# tem um byte a menos que o campo e o bit alto livre: gera outra chave nesse caso.
chaveBoa()
{
    openssl rsa -in "$1" -noout -text 2>/dev/null | awk '
        /^[a-zA-Z]/ { campo = $1 }
        /^    / { n[campo] += gsub(/[0-9a-f][0-9a-f]/, "&") }
        END { exit !(n["privateExponent:"] >= 256 && n["prime1:"] >= 128 && n["prime2:"] >= 128 &&
                     n["exponent1:"] >= 128 && n["exponent2:"] >= 128 && n["coefficient:"] >= 128) }'
}

existe && exit 0
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
until [ -s "$tmp/chave.pem" ] && chaveBoa "$tmp/chave.pem"
do
    quieto openssl genrsa -out "$tmp/chave.pem" 2048
done
quieto openssl req -x509 -new -key "$tmp/chave.pem" -days 3650 -subj "/CN=EMPRESA $cnpj:$cnpj" \
    -out "$tmp/cert.pem"
# O PKCS#12 do Mono não lê o padrão do OpenSSL 3 (AES/PBKDF2): usa 3DES e MAC SHA-1.
quieto openssl pkcs12 -export -in "$tmp/cert.pem" -inkey "$tmp/chave.pem" -out "$tmp/cert.pfx" \
    -passout pass:senha -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
# Com um .pfx, "-add" grava o certificado e também a chave privada (~/.config/.mono).
quieto certmgr -add -c -p senha My "$tmp/cert.pfx"
existe || { echo "certificado.sh: certificado do CNPJ $cnpj não entrou no repositório My" >&2; exit 1; }
