# Stand-in port's build, for trying Setup here: it refuses a folder that is not a game, prints Ninja
# status lines and writes work/port/build/ with the game and SDL2.dll. The game is a script that,
# when started, appends the game folder it was built for to played.txt beside it.
param([string]$Disc, [string]$Rpcs3)
. (Join-Path $PSScriptRoot 'setup_common.ps1')

if (-not (Test-Disc $Disc)) {
    [Console]::Error.WriteLine("error: '$Disc' is not a game folder (no PS3_GAME/PARAM.SFO)")
    exit 1
}
New-Item -ItemType Directory -Force -Path $BuildDir | Out-Null
$n = 12
for ($k = 1; $k -le $n; $k++) {
    Write-Output "[$k/$n] building part $k of $n"
    Start-Sleep -Milliseconds 200
}
Set-Content -LiteralPath $GameExe -NoNewline -Value "#!/bin/sh`necho '$Disc' >> `"`$(dirname `"`$0`")/played.txt`"`n"
chmod +x $GameExe
Set-Content -LiteralPath (Join-Path $BuildDir 'SDL2.dll') -Value "stand-in SDL2 built for $Rpcs3"
Write-Output "built $GameExe"
exit 0
