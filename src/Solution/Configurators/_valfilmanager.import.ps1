# _valfilmanager.import.ps1 -SVGDirectory <backup> -FolderName <folder> -FolderRootDirectory <folder dir>
#     -NoData 0|1 -RuntimeDirectory <runtime> -GroupName <group> -SrfExtension .sr_ -AppendLogFile 0|1
#     -DbType <type> -UseDBImport 0|1 -Async 0|1 [-MaxThreads <n>] (-DbType, -UseDBImport and the bulk
#     import's arguments are not used)
# Loads one group of tables of a folder backup, one _valfil.import.ps1 run per table, in up to
# MaxThreads parallel jobs (one at a time with -Async 0). The group is one table, or
# "<number>-<first>-<last>": the tables from first to last of the backup's list _lstfil<folder>.txt.
# The tables' traces (FIL/<table>.tra) are gathered into _valfilmanager.import.log in the backup
# folder (a new log for group 0, appended by later groups); a trace naming an error goes to stderr.
param([string]$SVGDirectory, [string]$FolderName, [string]$FolderRootDirectory, [int]$NoData,
      [string]$RuntimeDirectory, [string]$GroupName, [string]$SrfExtension = ".sr_", [int]$AppendLogFile,
      [int]$Async = 1, [int]$MaxThreads = [Environment]::ProcessorCount)

. (Join-Path $PSScriptRoot "_common.ps1")
$tables = @($GroupName)
if ($GroupName -match '^\d{4}-(.+)-(.+)$')
{
    $all = @(Get-TableList (Join-Path $SVGDirectory "_lstfil$($FolderName.ToLower()).txt"))
    $tables = $all[$all.IndexOf($Matches[1])..$all.IndexOf($Matches[2])]
}
$log = Join-Path $SVGDirectory "_valfilmanager.import.log"
if (-not $AppendLogFile)
{
    Set-Content -Path $log -Value $null
}
$arguments = @{ SVGDirectory = $SVGDirectory; FolderName = $FolderName; FolderRootDirectory = $FolderRootDirectory
                RuntimeDirectory = $RuntimeDirectory; SrfExtension = $SrfExtension; NoData = $NoData }
$script = Join-Path $PSScriptRoot "_valfil.import.ps1"
$tables | ForEach-Object -ThrottleLimit ($Async ? [Math]::Max($MaxThreads, 1) : 1) -Parallel {
    $a = $using:arguments
    & $using:script @a -Table $_
}
foreach ($table in $tables)
{
    "$FolderName@$table"
    $trace = Get-Content (Join-Path $FolderRootDirectory "FIL/$table.tra") -Raw -ErrorAction SilentlyContinue
    if ($trace)
    {
        Add-Content -Path $log -Value "# $table.tra", $trace
        if ($trace -match 'error')
        {
            [Console]::Error.WriteLine("Error while loading table $table : $trace")
        }
    }
}
