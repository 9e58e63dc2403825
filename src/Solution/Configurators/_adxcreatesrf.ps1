# _adxcreatesrf.ps1 -Source <folder> -SrcExt *.srf -Type <database type id> -ErrorFile <name>
#                   [-DestExt <ext>] [-DontCheckData 1]
# Writes beside each table structure <table>.srf of the folder its database form <table><DestExt>:
# .sr_ (default) in a folder backup, which the import copies to FIL/<table>.srf; .pgs, the PostgreSQL
# form, in the main folder's FILPLAT and FILPLATSYS. The structure is kept as is for every database
# type. Unless -DontCheckData 1, a structure whose table has no <table>.dat is left out. Each file
# left out or failed is named in <ErrorFile>, in the folder.
# -SrcExt comes unquoted: a shell may expand it into file names; only its extension is used.
[CmdletBinding(PositionalBinding = $false)]
param([string]$Source, [string]$SrcExt = "*.srf", [int]$Type, [string]$ErrorFile = "_adxcreatesrf-errors.tra",
      [string]$DestExt = ".sr_", [int]$DontCheckData = 0, [Parameter(ValueFromRemainingArguments)] $Expanded)

. (Join-Path $PSScriptRoot "_common.ps1")
$errorPath = Reset-ErrorFile $Source $ErrorFile
$srcExtension = [IO.Path]::GetExtension($SrcExt)
foreach ($file in Get-ChildItem -Path $Source -File | Where-Object Extension -ceq $srcExtension)
{
    $table = $file.BaseName
    if (-not $DontCheckData -and -not (Test-Path (Join-Path $Source "$table.dat")))
    {
        Write-ErrorFile $errorPath "$($file.Name): no data file $table.dat"
        continue
    }
    try
    {
        Copy-Item $file.FullName (Join-Path $Source ($table + $DestExt)) -Force -ErrorAction Stop
    }
    catch
    {
        Write-ErrorFile $errorPath "$($file.Name): $($_.Exception.Message)"
    }
}
