# _checkdata.ps1 -Source <backup folder> -ErrorFile <name>
# Prints the figures of a folder backup's data that the configurator reads back: TOTALSIZE (bytes of
# the .dat files), FILESCOUNT (their number), FREESPACE (bytes free where the backup lies) and, when
# the data is larger than the free space, a WARNING line, also written to <ErrorFile> in the folder.
param([string]$Source, [string]$ErrorFile = "_checkdata-errors.tra")

$errorPath = Join-Path $Source $ErrorFile
Remove-Item $errorPath -Force -ErrorAction SilentlyContinue
$files = @(Get-ChildItem -Path $Source -Filter *.dat -File)
$total = [long]($files | Measure-Object -Property Length -Sum).Sum
$free = [IO.DriveInfo]::new($Source).AvailableFreeSpace
"TOTALSIZE: $total"
"FILESCOUNT: $($files.Count)"
"FREESPACE: $free"
if ($total -gt $free)
{
    $warning = "Not enough free space for the data to import ($total bytes, $free free)"
    "WARNING: $warning"
    Add-Content -Path $errorPath -Value $warning
}
