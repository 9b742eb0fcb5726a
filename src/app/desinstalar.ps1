# Quito la carpeta de Peepitos en la que estoy (la de encima de app, o esta si voy suelto).
$ErrorActionPreference = 'Stop'
$carpeta = if ((Split-Path $PSScriptRoot -Leaf) -eq 'app') { Split-Path $PSScriptRoot } else { $PSScriptRoot }
Write-Information "Quito $carpeta"
Remove-Item -LiteralPath $carpeta -Recurse -Force
