# _common.ps1: helpers shared by the PowerShell scripts that the configurator uploads beside it.

# Empties the error file <Folder>/<Name> and returns its path.
function Reset-ErrorFile([string]$Folder, [string]$Name)
{
    $path = Join-Path $Folder $Name
    Remove-Item $path -Force -ErrorAction SilentlyContinue
    return $path
}

# Adds one line to the error file.
function Write-ErrorFile([string]$Path, [string]$Text)
{
    Add-Content -Path $Path -Value $Text
}

# The tables of a table list (_lstfil<folder>.txt, one "<TABLE>.dat" or ".dmp" a line), in its order.
function Get-TableList([string]$ListFile)
{
    Get-Content $ListFile | ForEach-Object { $_.Trim() -replace '\.(dat|dmp)$', '' } | Where-Object { $_ -and $_ -ceq $_.ToUpper() }
}
