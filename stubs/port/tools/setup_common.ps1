# Stand-in port, for trying Setup here: what setup.ps1 and setup_checks.ps1 share.
$PortRoot = Split-Path -Parent $PSScriptRoot
$BuildDir = Join-Path $PortRoot 'work/port/build'
$GameExe = Join-Path $BuildDir 'Infamous2Recomp.exe'

# A disc game: PS3_GAME/PARAM.SFO under the folder.
function Test-Disc([string]$Folder) {
    [bool]$Folder -and (Test-Path -LiteralPath (Join-Path $Folder 'PS3_GAME/PARAM.SFO') -PathType Leaf)
}

# The emulator: rpcs3.exe in the folder.
function Test-Rpcs3([string]$Folder) {
    [bool]$Folder -and (Test-Path -LiteralPath (Join-Path $Folder 'rpcs3.exe') -PathType Leaf)
}
