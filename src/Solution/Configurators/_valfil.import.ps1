# _valfil.import.ps1 -SVGDirectory <backup> -FolderName <folder> -FolderRootDirectory <folder dir>
#                    -RuntimeDirectory <runtime> -Table <table> [-SrfExtension .sr_] [-NoData 0|1]
# Loads one table of a folder backup with valfil as the shell import does: a table already in
# FIL is dropped first, then its structure (<table><SrfExtension> as FIL/<table>.srf), description
# and, unless -NoData 1, data are put in FIL and valfil -s loads it. valfil's output goes to
# FIL/<table>.tra. valfil is the one on PATH (runtime .profile), else <runtime>/bin/valfil.
param([string]$SVGDirectory, [string]$FolderName, [string]$FolderRootDirectory, [string]$RuntimeDirectory,
      [string]$Table, [string]$SrfExtension = ".sr_", [int]$NoData = 0)

$fil = Join-Path $FolderRootDirectory "FIL"
$tra = Join-Path $fil "$Table.tra"
$svg = Join-Path $SVGDirectory $Table
$env:ADXDIR = $RuntimeDirectory
$valfil = (Get-Command valfil -CommandType Application -ErrorAction SilentlyContinue | Select-Object -First 1).Source
if (-not $valfil) { $valfil = Join-Path $RuntimeDirectory "bin/valfil" }
Set-Location $fil
Remove-Item $tra -Force -ErrorAction SilentlyContinue
if (Test-Path "$fil/$Table.fde")
{
    Copy-Item "$svg$SrfExtension" "$fil/$Table.srf" -Force
    & $valfil -n $FolderName $Table *>> $tra
    & $valfil -d $FolderName $Table *>> $tra
}
if (-not $NoData -and (Test-Path "$svg.dat"))
{
    Copy-Item "$svg.dat" "$fil/$Table.dat" -Force
}
Copy-Item "$svg.fde" "$fil/$Table.fde" -Force
Copy-Item "$svg$SrfExtension" "$fil/$Table.srf" -Force
if (Test-Path "$svg.cfg")
{
    Copy-Item "$svg.cfg" "$fil/$Table.cfg" -Force
}
& $valfil -s $FolderName $Table *>> $tra
Remove-Item "$svg.sr_" -Force -ErrorAction SilentlyContinue
