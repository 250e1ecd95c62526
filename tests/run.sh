#!/usr/bin/env bash
# Pruebas de Publicar.aspx a traves del host (nginx + fastcgi-mono-server4) y del sustituto
# del servicio de intercambio, con curl como lo haria un navegador. Arranca y detiene ./start.sh.
set -u
raiz=$(cd "$(dirname "$0")/.." && pwd)
url=http://127.0.0.1:8080/Publicar.aspx
tmp=$(mktemp -d)
pasaron=0
fallaron=0

"$raiz/start.sh" > "$tmp/start.log" 2>&1 &
pid_start=$!
trap 'kill $pid_start 2>/dev/null; wait $pid_start; rm -rf "$tmp"' EXIT
# La primera peticion compila la pagina
for i in $(seq 1 120); do
    curl -sf -o "$tmp/pagina.html" "$url" && break
    sleep 1
done

verificar() {  # nombre, texto obtenido, texto esperado
    if [[ "$2" == *"$3"* ]]; then
        pasaron=$((pasaron + 1)); echo "ok: $1"
    else
        fallaron=$((fallaron + 1)); echo "FALLO: $1: se esperaba [$3], se obtuvo [$2]"
    fi
}

campo_oculto() {
    sed -n "s/.*id=\"$1\" value=\"\([^\"]*\)\".*/\1/p" "$tmp/pagina.html"
}

# Envia el archivo de parametros $1 con el boton, como el navegador; imprime el texto de lblResultado
publicar() {
    curl -s -o "$tmp/pagina.html" "$url"
    curl -s "$url" -F "__VIEWSTATE=$(campo_oculto __VIEWSTATE)" \
        -F "__EVENTVALIDATION=$(campo_oculto __EVENTVALIDATION)" \
        -F "archivoXML=@$1;type=text/xml" -F "btnAceptar3=Aceptar" |
        tr -d '\n' | sed -n 's/.*<span id="lblResultado">\(.*\)<\/span>.*/\1/p'
}

# Escribe un archivo de parametros: usuario password acuerdo item carpeta nombreArchivo;
# un valor "-" deja fuera su tag
parametros() {
    local xml="<webService><datos>" tag
    local valores=("$@")
    local tags=(usuario password acuerdo item carpeta nombreArchivo)
    for i in "${!tags[@]}"; do
        tag=${tags[$i]}
        [ "${valores[$i]}" = "-" ] || xml+="<$tag>${valores[$i]}</$tag>"
    done
    echo "$xml</datos></webService>" > "$tmp/parametros.xml"
    echo "$tmp/parametros.xml"
}

verificar "la pagina abre con sus controles" "$(grep -o 'type="[a-z]*" name="[a-zA-Z0-9]*"\|id="lblResultado"' "$tmp/pagina.html" | tr '\n' ' ')" \
    'type="file" name="archivoXML" type="submit" name="btnAceptar3" id="lblResultado"'

verificar "falta un tag" "$(publicar "$(parametros u p 10 20 - datos.txt)")" "Falta el tag CARPETA en XML"
verificar "campo vacio" "$(publicar "$(parametros u p 10 20 "$tmp" "")")" " el campo nombreArchivo no contiene datos "

rm -f /tmp/intercambio/10/20/datos.txt
printf 'linea uno\nlinea dos\nlinea tres\n' > "$tmp/datos.txt"
verificar "publica el archivo" "$(publicar "$(parametros u p 10 20 "$tmp" datos.txt)")" \
    "Archivo datos.txt publicado (31 bytes) para el acuerdo 10, item 20"
verificar "el servicio guardo los mismos bytes" \
    "$(cmp "$tmp/datos.txt" /tmp/intercambio/10/20/datos.txt 2>&1 && echo iguales)" "iguales"

: > "$tmp/vacio.txt"
verificar "archivo vacio" "$(publicar "$(parametros u p 10 20 "$tmp" vacio.txt)")" "El archivo vacio.txt no contiene datos"
verificar "archivo inexistente" "$(publicar "$(parametros u p 10 20 "$tmp" noexiste.txt)")" \
    "Could not find file \"$tmp/noexiste.txt\""
mkdir -p "$tmp/otra"
verificar "archivo fuera de la carpeta" "$(publicar "$(parametros u p 10 20 "$tmp/otra" "$tmp/datos.txt")")" \
    "El archivo $tmp/datos.txt no esta dentro de la carpeta $tmp/otra"

echo "$pasaron passed, $fallaron failed"
[ "$fallaron" -eq 0 ]
