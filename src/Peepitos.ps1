# Pongo al dia la app desde Origen y, si no me piden -SinVentana, abro el juego.
param([switch]$SinVentana, [switch]$SiJuegoCerrado, [switch]$Silencioso)
$ErrorActionPreference = 'Stop'
if (-not $Silencioso) { $InformationPreference = 'Continue' }

$conf = Get-Content (Join-Path $PSScriptRoot 'instalar.json') -Raw | ConvertFrom-Json

# Con el juego abierto no le cambio los archivos por debajo.
if ($SiJuegoCerrado -and (Get-Process -Name $conf.Juego -ErrorAction SilentlyContinue)) {
    Write-Information 'El juego esta abierto: lo dejo todo como esta.'
    return
}

$app = Join-Path $PSScriptRoot 'app'
New-Item -ItemType Directory -Force -Path $app | Out-Null
foreach ($f in $conf.App) {
    Write-Information "Bajo $f"
    Invoke-WebRequest -Uri ($conf.Origen + $f) -OutFile (Join-Path $app $f) -UseBasicParsing
}

if (-not $SinVentana) {
    Write-Information 'Abro el juego'
    Start-Process $conf.Juego
}
