# Abro la Radio Peepitos con el reproductor del escritorio.
$conf = Get-Content (Join-Path (Split-Path $PSScriptRoot) 'instalar.json') -Raw | ConvertFrom-Json
Start-Process $conf.Radio
