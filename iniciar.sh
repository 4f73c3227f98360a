#!/usr/bin/env bash
# Abre o Verão contra o stand-in do servidor do escritório (stubs/Servidor), nesta máquina:
# sobe o stand-in em 127.0.0.1, escreve o servidor.json ao lado do programa apontando para ele,
# abre o programa e derruba o stand-in quando o programa fecha. O log do stand-in (onde saem os
# códigos de recuperação de senha) fica em servidor.log.
set -euo pipefail
cd "$(dirname "$0")"
porta=${PORTA:-54321}
chave=chave-local

dotnet build stubs/Servidor/Servidor.csproj -nologo -v q
dotnet build 001_VeraoApp/Verao.csproj -nologo -v q
programa=001_VeraoApp/bin/Debug/net10.0
printf '{ "Url": "http://127.0.0.1:%s", "ChavePublica": "%s" }\n' "$porta" "$chave" > "$programa/servidor.json"

dotnet stubs/Servidor/bin/Debug/net10.0/Verao.Servidor.dll --urls "http://127.0.0.1:$porta" --chave "$chave" > servidor.log 2>&1 &
servidor=$!
trap 'kill $servidor 2>/dev/null || true' EXIT
for _ in $(seq 50); do
    curl -s -o /dev/null "http://127.0.0.1:$porta/" && break
    sleep 0.2
done

dotnet "$programa/Verao.dll" "$@"
