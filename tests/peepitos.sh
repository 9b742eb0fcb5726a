#!/usr/bin/env bash
# Builds Peepitos.exe and runs its jobs under Mono and Xvfb as a user would, each user with a
# HOME and PEEPITOS_DATOS of its own. Ends with "N passed, N failed".
set -u
cd "$(dirname "$0")/.." || exit 1
RAIZ=$PWD
dotnet build src -nologo -v q || exit 1
EXE=$RAIZ/src/bin/Debug/net48/Peepitos.exe
export PATH="$RAIZ/stubs:$RAIZ/.tools:$PATH" MONO_PATH=$RAIZ/src/bin/Debug/net48 DISPLAY=:77
unset XDG_DATA_HOME

pasados=0; fallados=0
prueba() {  # prueba NOMBRE CONDICION...
    local nombre=$1; shift
    if "$@"; then pasados=$((pasados + 1)); echo "ok   $nombre"
    else fallados=$((fallados + 1)); echo "FAIL $nombre (codigo $codigo, cajas $cajas)"; fi
}
esperar() {  # hasta 10 s a que se cumpla la condicion
    local i; for i in $(seq 50); do eval "$1" && return 0; sleep 0.2; done; return 1
}
nuevo() {  # un usuario nuevo
    CASA=$(mktemp -d); export HOME=$CASA/home PEEPITOS_DATOS=$CASA/datos; mkdir -p "$HOME"
    INSTALADO=$HOME/.local/share/Peepitos
}
correr() {  # corre un Peepitos.exe como un usuario, dandole OK a cada caja: deja codigo, cajas, ventana
    timeout 60 mono "$@" & local pid=$!
    cajas=0; ventana=0
    while kill -0 $pid 2>/dev/null; do
        xdotool search --name '^Instalar Peepitos$' >/dev/null 2>&1 && ventana=1
        local w; w=$(xdotool search --name '^Peepitos Forever$' 2>/dev/null | head -1)
        if [ -n "$w" ]; then
            cajas=$((cajas + 1))
            while kill -0 $pid 2>/dev/null && xdotool search --name '^Peepitos Forever$' >/dev/null 2>&1; do
                xdotool windowfocus --sync "$w" key Return 2>/dev/null; sleep 0.5
            done
        fi
        sleep 0.1
    done
    wait $pid; codigo=$?
}
parar_juego() {  # el juego lo abre Peepitos; lo paro por el pid que apunto
    local p; for p in $(cat "$HOME/juego.txt" 2>/dev/null); do
        kill "$p" 2>/dev/null; while kill -0 "$p" 2>/dev/null; do sleep 0.1; done
    done
    rm -f "$HOME/juego.txt"
}

Xvfb "$DISPLAY" -noreset -screen 0 1024x768x24 >/dev/null 2>&1 & XVFB=$!
SERVIDOR=
# Todo lo temporal, tambien las copias que deja --desinstalar, va a una carpeta que borro al final.
export TMPDIR; TMPDIR=$(mktemp -d)
trap 'kill $XVFB $SERVIDOR 2>/dev/null; rm -rf "$TMPDIR"' EXIT
esperar 'xdotool getmouselocation >/dev/null 2>&1'

nuevo; correr "$EXE" --ayuda
prueba "un recado que no conozco muestra la ayuda y sale con 0" [ $codigo = 0 -a $cajas = 1 ]

# Sin servidor de actualizaciones todavia.
nuevo; correr "$EXE" -Silencioso
prueba "instalar -Silencioso sin servidor: sale con 1, sin cajas, y el error queda en log.txt" \
    [ $codigo = 1 -a $cajas = 0 -a -n "$(grep 'instalar.ps1 ha fallado' "$PEEPITOS_DATOS/log.txt" 2>/dev/null)" ]

nuevo; correr "$EXE" --al-dia
prueba "--al-dia sin instalar: una caja y sale con 1" [ $codigo = 1 -a $cajas = 1 ]
correr "$EXE" --desinstalar
prueba "--desinstalar sin instalar: una caja y sale con 1" [ $codigo = 1 -a $cajas = 1 ]
correr "$EXE" --quitar "$CASA"
prueba "--quitar en una carpeta sin desinstalar.ps1: una caja y sale con 1" [ $codigo = 1 -a $cajas = 1 ]

# Los parametros le llegan al script tal cual, y su codigo de salida es el del exe.
printf 'param($Texto)\nSet-Content -LiteralPath "$PSScriptRoot/texto.txt" -Value $Texto -NoNewline\nexit 3\n' > "$CASA/desinstalar.ps1"
TEXTO='a "b" \c\ d'\''e ñ'
correr "$EXE" --quitar "$CASA" -Texto "$TEXTO"
prueba "--quitar: el parametro llega tal cual y el exe sale con el codigo del script" \
    [ $codigo = 3 -a $cajas = 0 -a "$(cat "$CASA/texto.txt" 2>/dev/null)" = "$TEXTO" ]

stubs/servidor >/dev/null 2>&1 & SERVIDOR=$!
esperar '(exec 3<>/dev/tcp/127.0.0.1/8765) 2>/dev/null'

nuevo; correr "$EXE"
esperar '[ -s "$HOME/juego.txt" ]'
prueba "instalar con doble clic: ventana, caja, sale con 0, deja la instalacion y abre el juego" \
    [ $codigo = 0 -a $cajas = 1 -a $ventana = 1 -a -f "$INSTALADO/Peepitos.exe" -a -f "$INSTALADO/Peepitos.ps1" \
      -a -f "$INSTALADO/instalar.json" -a -f "$INSTALADO/app/PeepitosRadio.ps1" -a -f "$INSTALADO/app/desinstalar.ps1" \
      -a -s "$HOME/juego.txt" ]
parar_juego

correr "$INSTALADO/Peepitos.exe"; esperar '[ -s "$HOME/juego.txt" ]'
prueba "abrir: el Peepitos.exe instalado sale con 0 y abre el juego" [ $codigo = 0 -a -s "$HOME/juego.txt" ]

rm "$INSTALADO/app/desinstalar.ps1"
correr "$INSTALADO/Peepitos.exe" --al-dia
prueba "--al-dia con el juego abierto no toca app" [ $codigo = 0 -a ! -e "$INSTALADO/app/desinstalar.ps1" ]
parar_juego
correr "$INSTALADO/Peepitos.exe" --al-dia
sleep 1
prueba "--al-dia recupera lo que falta en app y no abre el juego" [ $codigo = 0 -a -f "$INSTALADO/app/desinstalar.ps1" -a ! -e "$HOME/juego.txt" ]

correr "$INSTALADO/Peepitos.exe" --radio; esperar '[ -s "$HOME/xdg-open.txt" ]'
prueba "--radio abre la direccion de la radio de instalar.json" \
    [ $codigo = 0 -a "$(cat "$HOME/xdg-open.txt" 2>/dev/null)" = "$(jq -r .Radio "$INSTALADO/instalar.json")" ]
rm "$INSTALADO/app/PeepitosRadio.ps1"
correr "$INSTALADO/Peepitos.exe" --radio
prueba "--radio sin PeepitosRadio.ps1: una caja y sale con 1" [ $codigo = 1 -a $cajas = 1 ]

correr "$INSTALADO/Peepitos.exe" --desinstalar; esperar '[ ! -e "$INSTALADO" ]'
prueba "--desinstalar sale con 0 y la copia quita la carpeta instalada" [ $codigo = 0 -a ! -e "$INSTALADO" ]

echo "$pasados passed, $fallados failed"
[ $fallados = 0 ]
