# _listsequences.ps1 -Source <backup> -LstFilPlat <table list> -FolderName <folder>
#                    -ParentFolderName <main folder> -DbType <type> -DestSqlFile <file> -NoData 0|1
# Writes to DestSqlFile the SQL that sets each listed table's sequence of the folder to the value
# saved in <Source>/<table>.seq (1 with -NoData 1), in the database type's form. A table without a
# saved value stops the script: it is named in _listsequences-errors.tra in Source and on stderr.
param([string]$Source, [string]$LstFilPlat, [string]$FolderName, [string]$ParentFolderName,
      [string]$DbType, [string]$DestSqlFile, [int]$NoData = 0)

. (Join-Path $PSScriptRoot "_common.ps1")
$errorPath = Reset-ErrorFile $Source "_listsequences-errors.tra"
$lines = foreach ($table in Get-TableList $LstFilPlat)
{
    $value = Get-Content (Join-Path $Source "$table.seq") -ErrorAction SilentlyContinue | Where-Object { $_ -match '^\s*\d+\s*$' } | Select-Object -First 1
    if (-not $value)
    {
        Write-ErrorFile $errorPath "No sequence value for table $table in $table.seq"
        [Console]::Error.WriteLine("No sequence value for table $table in $table.seq")
        exit 1
    }
    $value = $NoData ? 1 : $value.Trim()
    switch ($DbType.ToUpper())
    {
        "AURORAPGSQL" { "alter sequence $($FolderName.ToLower()).$($table.ToLower())_rowid_seq RESTART WITH $value;" }
        { $_ -in "SQLSERVER", "AZUREPOOL" } { "alter sequence $FolderName.SEQ_$table restart with $value"; "go" }
        "ORACLE"
        {
            "/* Update sequence table for $table */", "drop sequence $FolderName.SEQ_$table;", "commit;",
            "create sequence $FolderName.SEQ_$table INCREMENT BY 1 START WITH $value;", "commit;",
            "grant select on $FolderName.SEQ_$table to ${ParentFolderName}_ADX_SYS;", "commit;"
        }
    }
}
if ($DbType -eq "ORACLE")
{
    $lines = @($lines) + "exit;"
}
Set-Content -Path $DestSqlFile -Value $lines
