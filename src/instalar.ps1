# Instalo Peepitos en LocalAppData: el exe, Peepitos.ps1 y los ajustes, y luego la app.
param([string]$Exe, [string]$Resultado, [switch]$Silencioso)
$ErrorActionPreference = 'Stop'
if (-not $Silencioso) { $InformationPreference = 'Continue' }

$conf = Get-Content (Join-Path $PSScriptRoot 'instalar.json') -Raw | ConvertFrom-Json
$destino = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) $conf.Carpeta
Write-Information "Preparo la carpeta $destino"
New-Item -ItemType Directory -Force -Path $destino | Out-Null

$final = Join-Path $destino 'Peepitos.exe'
Write-Information 'Copio Peepitos.exe'
Copy-Item -LiteralPath $Exe -Destination $final -Force
Copy-Item -LiteralPath (Join-Path $PSScriptRoot 'Peepitos.ps1'), (Join-Path $PSScriptRoot 'instalar.json') -Destination $destino -Force

# La app la baja el propio Peepitos.ps1, como cuando lo pone al dia.
Write-Information 'Bajo la app'
& (Join-Path $destino 'Peepitos.ps1') -SinVentana -Silencioso

Set-Content -LiteralPath $Resultado -Encoding utf8 -Value "OK`n$final`nPeepitos esta instalado en $destino. Ahora lo abro."
