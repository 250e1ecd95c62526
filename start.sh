#!/usr/bin/env bash
# Compila y sirve Publicar.aspx en http://127.0.0.1:8080/Publicar.aspx:
# nginx (conf/nginx.conf) -> fastcgi-mono-server4 (127.0.0.1:9000) -> src/,
# con el sustituto del servicio de intercambio (stubs/Intercambio) en 127.0.0.1:8081.
# Queda en primer plano hasta Ctrl-C o TERM, y entonces detiene lo que arranco.
set -e
raiz=$(cd "$(dirname "$0")" && pwd)
dotnet build "$raiz/src/Publicar.csproj" -nologo -v q
dotnet build "$raiz/stubs/Intercambio/Intercambio.csproj" -nologo -v q

pids=()
detener() {
    trap - INT TERM EXIT
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
    wait
}
trap detener INT TERM EXIT

dotnet "$raiz/stubs/Intercambio/bin/Intercambio.dll" /tmp/intercambio &
pids+=($!)
fastcgi-mono-server4 /applications=/:"$raiz/src" /socket=tcp:127.0.0.1:9000 &
pids+=($!)
nginx -p "$raiz" -c conf/nginx.conf &
pids+=($!)
echo "Publicar.aspx en http://127.0.0.1:8080/Publicar.aspx"
wait
