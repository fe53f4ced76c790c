# Stand-in port's checks, for trying Setup here: prints a JSON array of rows {Name, Ok, Detail};
# a folder that was not given gets no verdict.
param([string]$Disc, [string]$Rpcs3)
. (Join-Path $PSScriptRoot 'setup_common.ps1')

function Row([string]$Name, $Ok, [string]$Detail) { [ordered]@{ Name = $Name; Ok = $Ok; Detail = $Detail } }

$rows = @(
    (Row 'game folder' $(if ($Disc) { Test-Disc $Disc }) "PS3_GAME/PARAM.SFO in '$Disc'"),
    (Row 'emulator' $(if ($Rpcs3) { Test-Rpcs3 $Rpcs3 }) "rpcs3.exe in '$Rpcs3'"),
    (Row 'built game' (Test-Path -LiteralPath $GameExe -PathType Leaf) $GameExe)
)
ConvertTo-Json -InputObject $rows
