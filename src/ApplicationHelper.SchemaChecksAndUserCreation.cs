/*
 * Checks that a database login named after a schema exists and holds the expected role grants on
 * that schema. It also runs the batch scripts that create that user, for Oracle, SQL Server, Azure
 * pool and Aurora PostgreSQL targets. RunCreateUserMainNT picks a creation routine by DbType; each
 * routine runs a batch on the remote host through AdxSadfsqCli and then calls RunVerifSchemaBase,
 * which dispatches by DbType to a per-database check. The PostgreSQL check uploads a generated
 * query and a shell or cmd wrapper, runs the wrapper with psql, and parses its tabular output for
 * CREATE and USAGE grants. Outcomes travel as status strings such as "OK" or codes like
 * "ERR_USER_CREATION" rather than as exceptions.
 */
using BeldeLix.Console.Comm;
using BeldeLix.Console.Comm.Client;
using BeldeLix.Console.Exceptions;
using BeldeLix.Console.Resources.Configuration;
using BeldeLix.Console.Traces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BeldeLix.Console.Solution.Configurators
{
    public partial class ApplicationHelper : ConfiguratorHelper
    {
        /// <summary>
        /// Run roles verification for a PostgreSQL schema
        /// </summary>
        private string RunVerifSchemaBaseAuroraPostgreSQL(string schemaName, bool parentFolder)
        {
            //sending script for filegroup checking
            var tmpDir = GetX3RuntimeTmpDir(AdxAdmSolution.PfSeparator) + AdxAdmSolution.PfSeparator;
            // Both files go to the runtime tmp directory, and both names come from
            // GetTestUserFileName with the same schema, so the query and its wrapper share a base
            // name. The wrapper takes .sh on a Unix platform and .cmd otherwise.
            string scriptFileName = tmpDir + GetTestUserFileName(schemaName, ".sql");
            string shFileName = tmpDir + GetTestUserFileName(schemaName, AdxAdmSolution.Platform == ConfigCST.CST_UNIX ? ".sh" : ".cmd");
            string strOut;
            string strErr;
            SolutionHelper solutionHelper = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);
            // The query is uploaded first because the wrapper built below hands its path to psql
            // through -f. Any response other than CST_RESPONSE_OK stops the check before a wrapper
            // is written.
            string wBuffer = GetSchemaScriptPostGreSQL(schemaName);
            string respCheckRWD = AdxAdmSolution.AdxSadfsqCli.PutFile(scriptFileName, wBuffer);
            if (respCheckRWD != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error while sending sql file for storage checking (" + scriptFileName + ") : " + respCheckRWD + " (RunVerifSchemaBaseAuroraPostgreSQL)");
                return "ERR_CHECK_FILEGROUP";
            }
            // The buffer is emptied and reused for the wrapper text; on Windows it starts with no
            // shebang line.
            wBuffer = string.Empty;
            // Unix wrappers source the runtime .profile and Windows wrappers call bin\env.bat, so
            // psql runs with the runtime's environment.
            string envpath = X3RuntimeDir + AdxAdmSolution.PfSeparator + (AdxAdmSolution.Platform == ConfigCST.CST_UNIX ? ".profile" : "bin" + AdxAdmSolution.PfSeparator + "env.bat");
            if (AdxAdmSolution.Platform == ConfigCST.CST_UNIX)
            {
                wBuffer = "#!/bin/sh\n";
                wBuffer += ". " + envpath + "\n";
                // psql reads the password from PGPASSWORD, so the command line below carries no
                // password argument and psql does not prompt for one.
                wBuffer += "export PGPASSWORD=\"" + SqlInternalPwd + "\"\n";
            }
            else
            {
                wBuffer += "call " + envpath + "\r\n";
                wBuffer += "set PGPASSWORD=" + SqlInternalPwd + "\r\n";
            }

            string postgreSQLServer = solutionHelper.GetPostgreSQLDb(DatabaseServer);
            string port = AdxSolution.ComponentDatabase.GetStringValue("database.adonix.sqlport");
            // On Unix, exec replaces the shell with psql, so the script's output and exit status
            // are psql's own. The client path is quoted in case it contains spaces.
            wBuffer += (AdxAdmSolution.Platform == ConfigCST.CST_UNIX ? "exec " : string.Empty) +
                "\"" + solutionHelper.GetPSQLCmd() + "\" ";
            wBuffer += " -h \"" + postgreSQLServer + "\" ";
            // -p is written only when the database component has a port value; otherwise psql
            // falls back to its default port.
            if (!string.IsNullOrEmpty(port))
            {
                wBuffer += " -p " + port + " ";
            }
            wBuffer += " -d \"" + SqlBase + "\" ";
            wBuffer += " -U \"" + solutionHelper.GetAuroraPostgreSQLLogin() + "\" ";
            wBuffer += " -f \"" + scriptFileName + "\"";
            wBuffer += "\n";
            // Command debug logging is switched off only around the upload of the wrapper, which
            // holds the password in clear. Afterwards it is set to true whatever it was before.
            AdxAdmSolution.AdxSadfsqCli.LogCommandDebug = false;
            respCheckRWD = AdxAdmSolution.AdxSadfsqCli.PutFile(shFileName, wBuffer);
            AdxAdmSolution.AdxSadfsqCli.LogCommandDebug = true;
            if (respCheckRWD != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error sending command file for roles verification. " + respCheckRWD + " (RunVerifSchemaBaseAuroraPostgreSQL)");
                // In debug mode the wrapper stays on the host and its text is traced with the
                // password replaced by <hidden>; otherwise the wrapper is deleted. The uploaded
                // .sql file is not removed on this path.
                if (Config.GDEBUG)
                {
                    TraceHelper.Error("Error while sending file: " + shFileName + "  command: " + wBuffer.Replace(SqlInternalPwd, "<hidden>") + ". Check SQL file " + scriptFileName + ". (LibAdm.RunVerifSchemaBaseAuroraPostgreSQL)");
                }
                else
                {
                    AdxAdmSolution.AdxSadfsqCli.DelFile(shFileName);
                }
                return "ERR_CHECK_ROLES";
            }

            // On Unix the wrapper must be made executable before RunScriptFile can start it. The
            // chmod response is replaced by the run response on the next line.
            if (AdxAdmSolution.Platform == ConfigCST.CST_UNIX)
            {
                respCheckRWD = AdxAdmSolution.AdxSadfsqCli.RunCmd("chmod 755 " + shFileName, out strOut, out strErr);
            }
            respCheckRWD = AdxAdmSolution.AdxSadfsqCli.RunScriptFile(shFileName, out strOut, out strErr);
            // Outside debug mode both temporary files are deleted before the outcome is judged, so
            // they are removed even when the run failed.
            if (!Config.GDEBUG)
            {
                AdxAdmSolution.AdxSadfsqCli.DelFile(scriptFileName);
                AdxAdmSolution.AdxSadfsqCli.DelFile(shFileName);
            }
            // Any text on standard error counts as a failure even when the run itself returned OK,
            // so the whole output is traced for diagnosis.
            if (respCheckRWD != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(strErr))
            {
                TraceHelper.Error("Error launching sql file for storage checking. " + respCheckRWD + " (RunVerifSchemaBaseAuroraPostgreSQL)" +
                    Config.LocalPlatformBr + strErr);
                TraceHelper.Error(strOut);
                TraceHelper.Error(strErr);
                if (Config.GDEBUG)
                {
                    TraceHelper.Error(shFileName);
                    TraceHelper.Error(scriptFileName);
                }
                return "ERR_CHECK_FILEGROUP";
            }

            // Only a clean run reaches the parser, which turns psql's output into "OK" or
            // "ERR_USER_CREATION".
            return SchemaBaseAuroraPostgreSQLOK(schemaName, strOut, parentFolder);
        }

        /// <summary>
        /// Scans psql output for four grants on the schema: CREATE and USAGE held by the role
        /// &lt;schema&gt;_adx, and CREATE and USAGE held by &lt;schema&gt;_adx_sys. The _adx pair
        /// is always required; the _adx_sys pair is required only when parentFolder is true.
        /// </summary>
        private string SchemaBaseAuroraPostgreSQLOK(string schemaName, string sqlResultOutput, bool parentFolder)
        {
            string lowerSchemaName = schemaName.ToLower(); // aurora is lowercase sensitive
            // The output goes through UTF-8 bytes and a StreamReader and comes back as the same
            // text. It is then read line by line until ReadLine returns null.
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(sqlResultOutput)))
            {
                string wBuffer = new StreamReader(stream).ReadToEnd();
                StringReader reader = new StringReader(wBuffer);
                bool adxCreateFound = false;
                bool adxUsageFound = false;
                bool adxSysCreateFound = false;
                bool adxSysUsageFound = false;
                for (; ; )
                {
                    string line = reader.ReadLine();
                    if (line is null) break;
                    line = line.Trim();

                    //look for string of form : 'roleschema | sysschema | rightnamesys | rightname'
                    //everything except '| ' is considered a separator
                    //|x3     |x3_adx   |CREATE   |x3
                    //|x3     |x3_adx   |USAGE    |x3
                    //|x3     |x3_adx_sys|CREATE   |x3
                    //|x3     |x3_adx_sys|USAGE    |x3

                    var strElem = line.Split(new char[] { '|', ' ' },
        StringSplitOptions.RemoveEmptyEntries);
                    // Splitting on both '|' and space, with empty entries dropped, turns a row "x3
                    // | x3_adx | CREATE | x3" into four fields. The "---+---" separator stays one
                    // field and "(4 rows)" becomes two, so both are skipped. A membership row with
                    // no permission prints empty columns and also yields only two fields.
                    if (strElem.Length > 3)
                    {
                        // Fields follow the query's column order: login user, role, permission,
                        // schema. The header row has four fields but fails this first test.
                        if (strElem[0] == lowerSchemaName)
                        {
                            //look for x3_adx
                            if (strElem[1] == lowerSchemaName + "_adx" && strElem[2] == "CREATE" && strElem[3] == lowerSchemaName)
                            {
                                if (Config.GDEBUG) TraceHelper.Info("found CREATE: " + line);
                                adxCreateFound = true;
                            }
                            else if (strElem[1] == lowerSchemaName + "_adx" && strElem[2] == "USAGE" && strElem[3] == lowerSchemaName)
                            {
                                if (Config.GDEBUG) TraceHelper.Info("found CONTROL: " + line);
                                adxUsageFound = true;
                            }
                            else if (strElem[1] == lowerSchemaName + "_adx_sys" && strElem[2] == "CREATE" && strElem[3] == lowerSchemaName)
                            {
                                if (Config.GDEBUG) TraceHelper.Info("found CREATE: " + line);
                                adxSysCreateFound = true;
                            }
                            else if (strElem[1] == lowerSchemaName + "_adx_sys" && strElem[2] == "USAGE")
                            {
                                if (strElem[3] == lowerSchemaName)
                                {
                                    if (Config.GDEBUG) TraceHelper.Info("found CONTROL: " + line);
                                    adxSysUsageFound = true;
                                }
                            }

                        }
                    }

                }
                // Example: with parentFolder false, rows for x3_adx CREATE and x3_adx USAGE are
                // enough to return "OK". With parentFolder true, which RunVerifSchemaBase sets for
                // x3 and gx, all four flags must be set.
                if (!adxCreateFound || !adxUsageFound || (parentFolder && (!adxSysCreateFound || !adxSysUsageFound)))
                {
                    TraceHelper.Info("Database user '" + lowerSchemaName + "' and roles are not available.  (SchemaBaseAuroraPostgreSQLOK)");
                    // This summary of the four flags is traced only at Debug level, after the raw
                    // psql output.
                    string readableSQLOutput = (_MainFldName) + "_adx " + "CREATE" + " : " + (adxCreateFound ? "OK" : "Not found") + " \n";
                    readableSQLOutput += (lowerSchemaName) + "_adx " + " " + "USAGE" + " : " + (adxUsageFound ? "OK" : "Not found") + " \n";
                    readableSQLOutput += (lowerSchemaName) + "_adx " + " " + "CREATE" + " : " + (adxSysCreateFound ? "OK" : "Not found") + " \n";
                    readableSQLOutput += (lowerSchemaName) + "_adx " + " " + "USAGE" + " : " + (adxSysUsageFound ? "OK" : "Not found") + " \n";
                    TraceHelper.Info("Database schema checked : user '" + lowerSchemaName + "' and roles '" + lowerSchemaName + "_adx' not found (SchemaBaseAuroraPostgreSQLOK)");
                    TraceHelper.Debug(sqlResultOutput);
                    TraceHelper.Debug(readableSQLOutput);
                    return "ERR_USER_CREATION";
                }
            }
            TraceHelper.Info("Database schema " + lowerSchemaName + " is available (SchemaBaseAuroraPostgreSQLOK)");
            return "OK";
        }

        /// <summary>
        /// Generates a PostgreSQL script for schema checking.
        /// </summary>
        private string GetSchemaScriptPostGreSQL(string schema)
        {
            TraceHelper.Info("Generating PostgreSQL schema check script for schema: " + schema);
            // Lowercasing matches how PostgreSQL folds unquoted role and schema names, and matches
            // the lowered names the parser compares against. Doubling single quotes keeps the name
            // inside the SQL string literals.
            string lowerSchema = schema.ToLowerInvariant().Replace("'", "''");
            // The query takes the login role named after the schema and lists each role it belongs
            // to, along with every permission that role holds on the schema. USAGE and CREATE come
            // from has_schema_privilege checked over all roles; routine and table grants come from
            // information_schema. The LEFT JOIN keeps memberships with no permission.
            // SchemaBaseAuroraPostgreSQLOK reads the four output columns by position, so their
            // order must not change.
            string schemaScript = $@"
WITH UserRoles AS (
    -- Find the specific user ('{lowerSchema}') and the database roles they are members of
    SELECT
        member_principal.rolname AS sql_user_name,
        role_principal.rolname AS database_role_name
    FROM
        pg_auth_members am
    JOIN
        pg_roles member_principal ON am.member = member_principal.oid
    JOIN
        pg_roles role_principal ON am.roleid = role_principal.oid
    WHERE
        member_principal.rolcanlogin = true
        AND member_principal.rolname = '{lowerSchema}' -- Filter: Only include user whose name matches schema
),
RoleSchemaPermissions AS (
    -- Gather permissions granted to roles on the specified schema ('{lowerSchema}')

    -- Schema privileges: USAGE (using function check)
    SELECT
        r.rolname AS role_name,
        '{lowerSchema}' AS schema_name, -- Use the input schema name
        'USAGE' AS permission_name
    FROM
        pg_catalog.pg_roles r
    WHERE
        has_schema_privilege(r.rolname, '{lowerSchema}', 'USAGE') -- Check USAGE privilege using function

    UNION

    -- Schema privileges: CREATE (using function check)
    SELECT
        r.rolname AS role_name,
        '{lowerSchema}' AS schema_name,
        'CREATE' AS permission_name
    FROM
        pg_catalog.pg_roles r
    WHERE
        has_schema_privilege(r.rolname, '{lowerSchema}', 'CREATE') -- Check CREATE privilege using function

    UNION

    -- Routine (function/procedure) privileges: EXECUTE (still using info schema)
    -- Note: This part likely won't return results until functions exist in schema '{lowerSchema}'
    SELECT grantee AS role_name, routine_schema AS schema_name, privilege_type AS permission_name
    FROM information_schema.routine_privileges
    WHERE routine_schema = '{lowerSchema}'

    UNION

    -- Table privileges (still using info schema)
    -- Note: This part likely won't return results until tables exist and have grants
    SELECT grantee AS role_name, table_schema AS schema_name, privilege_type AS permission_name
    FROM information_schema.table_privileges
    WHERE table_schema = '{lowerSchema}'
    -- Add other object types like sequences if needed
)
-- Combine the specific user's role info with the permissions those roles have on the schema
SELECT DISTINCT
    ur.sql_user_name,
    ur.database_role_name,
    rsp.permission_name, -- The specific permission
    rsp.schema_name      -- The schema where the permission applies
FROM
    UserRoles ur
LEFT JOIN
    RoleSchemaPermissions rsp ON ur.database_role_name = rsp.role_name AND rsp.schema_name = '{lowerSchema}'
ORDER BY
    ur.sql_user_name, ur.database_role_name, rsp.permission_name;
";
            if (Config.GDEBUG) TraceHelper.Debug(schemaScript);
            return schemaScript;
        }

        /// <summary>
        /// Classifies the output of a SQL Server check run by substring; the first matching test
        /// wins. Connection failures, "Invalid object" errors and the missing ODBC driver 17
        /// message each trace details and return "ERR_USER_CREATION"; any other text returns "OK".
        /// The first two tests ignore case, while the driver test uses a case-sensitive match on
        /// the full message.
        /// </summary>
        private string AnalyzeTestUserLogs(string wBuffer, SolutionHelper solutionHelper, string spoolFile)
        {
            if (wBuffer.IndexOf("DBNETLIB", StringComparison.InvariantCultureIgnoreCase) > -1 ||
                wBuffer.IndexOf("Login failed for user ", StringComparison.InvariantCultureIgnoreCase) > -1 ||
                wBuffer.IndexOf("Server Is Not found Or Not accessible", StringComparison.InvariantCultureIgnoreCase) > -1)
            {
                TraceHelper.Error("Could not connect to database : (RunVerifSchemaBaseSqlServer)");
                TraceHelper.Error(wBuffer);
                TraceHelper.Error("Please check server and database are running and network protocols are enabled in database instance");
                TraceHelper.Error("Could not check database schema creation.  (RunVerifSchemaBaseSqlServer)");
                return "ERR_USER_CREATION";
            }
            else if (wBuffer.IndexOf("Invalid object", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                TraceHelper.Error(wBuffer);
                TraceHelper.Error("Check logs in " + spoolFile);
                return "ERR_USER_CREATION";
            }
            else if (wBuffer.IndexOf("Sqlcmd: Error: Microsoft ODBC Driver 17 for SQL Server :  Data source name not found and no default driver specified") >= 0)
            {
                TraceHelper.Error("Could not connect to database with sqlcmd.  (RunVerifSchemaBaseSqlServer)");
                TraceHelper.Warning("Odbc tools (SqlCmd, Bcp): " + solutionHelper.GetOdbcToolsDirectory() + ")");
                // The server version is reported only when database.software.dbver parses as an
                // integer. That integer becomes the major part of a Version, with minor set to 0,
                // for RequirementHelper.
                if (int.TryParse(AdxSolution.ComponentDatabase.GetStringValue("database.software.dbver"), out int dbver))
                {
                    // A missing instance setting is treated as the default instance MSSQLSERVER,
                    // which is shown as the bare server name. A named instance appears as
                    // server\instance.
                    var sqlServerInstance = AdxSolution.ComponentDatabase.GetStringValue("database.adonix.sqlinstance") ?? "MSSQLSERVER";
                    var sqlServer = AdxSolution.ComponentDatabase.ServerName + (sqlServerInstance.Equals("MSSQLSERVER") ? string.Empty : "\\" + sqlServerInstance);
                    TraceHelper.Warning(string.Format("Database : {0},  Microsoft SQLServer {1} ", sqlServer, RequirementHelper.GetPublicSQLVersion(new Version(dbver, 0))));
                }
                TraceHelper.Error(wBuffer);
                // The null-conditional access yields empty text when the runtime servername node
                // is absent.
                TraceHelper.Warning("It seems that you haven't installed Microsoft ODBC driver 17 for SQLServer on the host " + XmlComposantRuntime.SelectSingleNode("/module/component.runtime.servername")?.InnerText);
                TraceHelper.Warning("SqlCmd and Bcp tools need to be compliant with the Odbc driver.");
                return "ERR_USER_CREATION";
            }
            return "OK";
        }


        /// <summary>
        /// generates a sql script for schema checking
        /// </summary>
        private string GetSchemaScriptSQLServer(string schema, string groupFile)
        {
            // Every script starts by switching to SqlBase, followed by a go batch separator. A
            // DbType other than AZUREPOOL or SQLSERVER, including null, gets only this header.
            string schemaScript = "USE [" + SqlBase + "]\r\n";
            schemaScript += "go \r\n";
            switch (DbType?.ToUpper())
            {
                case "AZUREPOOL":
                    schemaScript += GetSchemaScriptSQLContainedDb(schema);
                    break;
                case "SQLSERVER":
                    // For SQLSERVER the choice is made when the script runs. A database with
                    // containment = 1 is checked through its own database users; otherwise the
                    // check goes through server logins mapped to database users.
                    schemaScript += @$"IF EXISTS (SELECT 1 FROM sys.databases WHERE database_id = DB_ID() AND containment = 1)
                BEGIN
                    -- Do not check sql logins
                    {GetSchemaScriptSQLContainedDb(schema)}
                END
                ELSE
                    BEGIN
                        -- SQL Logins are concerned
                        {GetUncontainedSchemaScript(schema)}
                    END ";
                    schemaScript += string.Empty + "\r\n";
                    schemaScript += "go" + "\t\t\t" + "\r\n";
                    schemaScript += string.Empty + "\r\n";
                    // The filegroup listing is appended only on the SQLSERVER path and only when
                    // groupFile is exactly "YES", compared case-sensitively.
                    if (groupFile == "YES")
                    {
                        schemaScript += string.Empty + "\r\n";
                        schemaScript += "select aa.name, bb.physical_name, state_desc from sys.filegroups aa, sys.database_files bb where aa.data_space_id = bb.data_space_id" + "\r\n";
                        schemaScript += "go";
                        schemaScript += "\t\t\t\t\t\t\t\t" + "\r\n";
                        schemaScript += string.Empty + "\r\n";
                    }
                    break;
                default:
                    break;
            }
            if (Config.GDEBUG) TraceHelper.Debug(schemaScript);
            return schemaScript;
        }

        private string GetUncontainedSchemaScript(string schema)
        {
            // Single quotes are doubled so the name stays inside the literals. A null schema stays
            // null and concatenates as empty text, giving name=''.
            string safeSchema = schema?.Replace("'", "''");
            // The query returns login, role, permission and schema for the SQL login named after
            // the schema, provided that login has database access. Through the LEFT OUTER JOIN,
            // roles without a permission on the schema still appear, with null permission columns.
            return "\r\n" +
        "select " + "\r\n" +
        "\too.name," + "\r\n" +
        "\tyy3.name," + "\r\n" +
        "\tvv2.permission_name," + "\r\n" +
        "\tvv2.name" + "\r\n" +
        "from " + "\r\n" +
        "\tsys.sysusers as tt, " + "\r\n" +
        "\tsys.syslogins as oo, " + "\r\n" +
        "\tsys.database_principals as yy, " + "\r\n" +
        "\tsys.database_principals as yy3 " + "\r\n" +
        "\tLEFT OUTER JOIN (select dd.name as name, vv.grantee_principal_id as grantee_principal_id, vv.permission_name as permission_name from sys.database_permissions as vv,sys.schemas as dd where  vv.major_id = dd.schema_id and dd.name = '" + safeSchema + "') as vv2 on yy3.principal_id=vv2.grantee_principal_id, " + "\r\n" +
        "\tsys.database_role_members as ff " + "\r\n" +
        "where " + "\r\n" +
        "\tff.role_principal_id = yy3.principal_id" + "\r\n" +
        "\tand ff.member_principal_id = yy.principal_id" + "\r\n" +
        "\tand tt.sid = yy.sid " + "\r\n" +
        "\tand tt.sid = oo.sid " + "\r\n" +
        "\tand oo.name='" + safeSchema + "'" + "\r\n" +
        "\tand tt.hasdbaccess=1" + "\r\n" +
        "\tand tt.islogin=1" + "\r\n" +
        "\tand tt.issqluser=1" + "\r\n" +
        "\r\n";
        }

        /// <summary>
        /// generates a sql script for schema checking on a contained database
        /// </summary>
        private string GetSchemaScriptSQLContainedDb(string schema)
        {
            // As in the uncontained script, quotes are doubled and a null schema becomes empty
            // text in the literals.
            string safeSchema = schema?.Replace("'", "''");
            // The contained variant needs no server login. It requires a SQL user with database
            // access whose name and default schema both equal the schema, and it returns the same
            // four-column shape: user, role, permission, schema.
            return @$" 
            WITH ctePermissionsBySchema(schema_name, grantee_principal_id, permission_name, major_id)
            AS 
            (
            SELECT s.name SchemaName, dperm.grantee_principal_id, dperm.permission_name, dperm.major_id
            FROM sys.database_permissions dperm
                INNER JOIN sys.schemas s  
                    ON dperm.major_id = s.schema_id  
            WHERE s.name = '{safeSchema}'  
            ) 
 
            SELECT dprinc1.name sql_user_name, dprinc2.name database_role_name, ctePermissionsBySchema.permission_name, ctePermissionsBySchema.schema_name 
            FROM sys.database_role_members drole_mem 
                INNER JOIN sys.database_principals dprinc1 
                    ON drole_mem.member_principal_id = dprinc1.principal_id     -- type_desc = SQL_USER 
                INNER JOIN sys.database_principals dprinc2
                    ON drole_mem.role_principal_id = dprinc2.principal_id       -- type_desc = DATABASE_ROLE 
                LEFT JOIN ctePermissionsBySchema 
                    ON dprinc2.principal_id = ctePermissionsBySchema.grantee_principal_id 
                INNER JOIN sys.sysusers u 
                    ON u.sid = dprinc1.sid 
            WHERE 
                u.hasdbaccess = 1  
                AND u.issqluser = 1 
                AND dprinc1.default_schema_name = '{safeSchema}'  
                AND u.sid = dprinc1.sid 
                AND dprinc1.name = '{safeSchema}' 
            ";
        }

        /// <summary>
        /// Run roles verification and storage checking: tablespace (Oracle), filegroup (SQLServer)
        /// </summary>
        private string RunVerifSchemaBase(string schemaName)
        {
            string retMsg;
            // DbType is compared upper-cased, so a null DbType falls to the default branch.
            switch (DbType?.ToUpper())
            {
                case "ORACLE":
                    retMsg = RunVerifSchemaBaseOracle(schemaName);
                    break;

                case "AZUREPOOL":
                case "SQLSERVER":
                    retMsg = RunVerifSchemaBaseMSSqlServer(schemaName, DbType);
                    break;

                case "AURORAPGSQL":
                    // The PostgreSQL path lowercases the name before building any file or query.
                    // Example: "GX" becomes "gx", so parentFolder is true and the _adx_sys grants
                    // become mandatory.
                    schemaName = schemaName.ToLowerInvariant();
                    var parentFolder = schemaName.Equals("x3") || schemaName.Equals("gx");
                    retMsg = RunVerifSchemaBaseAuroraPostgreSQL(schemaName, parentFolder);
                    break;

                default:
                    TraceHelper.Error("Unknown database type: " + DbType + ". (LibAdm.RunVerifSchemaBase)");
                    // Unknown types return an error code without running any check.
                    return "ERR_UNKNOWN_DATABASE_TYPE";
            }

            return retMsg;
        }
        private string RunCreateUserMainNT()
        {
            // The result starts as CST_RESPONSE_NOK, so an unrecognised or null DbType returns NOK
            // without running anything.
            string execRetVal = AdxServer.CST_RESPONSE_NOK;
            // The script name comes from ParentFldNameMain, for example "_adxcreatex3" for X3;
            // each routine below appends .bat to it.
            string adxCreateUserBat = GetCreateUserScriptName(ParentFldNameMain);

            // The client timeout is reset to its default before any creation batch runs.
            AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
            switch (DbType?.ToUpper())
            {
                case "ORACLE":
                    execRetVal = RunCreateUserMainNTOracle(adxCreateUserBat);
                    break;
                case "AZUREPOOL":
                case "SQLSERVER":
                    execRetVal = RunCreateUserPGAndSQLNT(adxCreateUserBat);
                    break;
                case "AURORAPGSQL":
                    // Aurora shares the SQL Server routine, which picks the folder password by
                    // DbType.
                    execRetVal = RunCreateUserPGAndSQLNT(adxCreateUserBat);
                    break;
            }

            return execRetVal;
        }

        /// <summary>
        /// Runs FILPLAT\&lt;name&gt;.bat with three passwords, with output redirected to a .tra log
        /// under the remote main folder. It then scans that log and finally lets the schema check
        /// decide the result.
        /// </summary>
        private string RunCreateUserMainNTOracle(string adxCreateX3)
        {
            SolutionHelper solutionHelper = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);

            TraceHelper.Info("Launching " + adxCreateX3 + ".bat from " + AdxAdmSolution.AdxSadfsqCli.GetHostName() + " ... (LibAdm.RunCreateUserMainNT)");

            // Example: for "_adxcreatex3" the log is
            // <RemoteMainFolderDir><sep>FILPLAT<sep>_adxcreatex3.tra.
            string logFile = RemoteMainFolderDir + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "FILPLAT" + AdxAdmSolution.AdxSadfsqCli.PfSeparator + adxCreateX3 + ".tra";
            // This tmp log path is only named in the warnings below; it is never read here.
            string tlFile = XmlComposantRuntime.SelectSingleNode("/module/component.runtime.path").InnerText + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "tmp" + AdxAdmSolution.AdxSadfsqCli.PfSeparator + "adcrapora_X3.log";

            // Datafile path passed to creation agruments
            string adxRunCmd = RemoteMainFolderDir + "\\FILPLAT\\" + adxCreateX3 + ".bat " + solutionHelper.GetOracleSystemPwd() + " " +
                               solutionHelper.GetOracleInternalPwd() + " " + solutionHelper.GetSqlServerDbFolderPwd() + " > " + logFile;

            string execRetVal, strOut, strErr;
            execRetVal = AdxAdmSolution.AdxSadfsqCli.RunCmd(adxRunCmd, out strOut, out strErr);
            // A non-OK response or any standard-error text ends the routine with that response,
            // after the timeout is reset.
            if (execRetVal != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(strErr))
            {
                AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
                TraceHelper.Error("Error while executing " + adxCreateX3 + ".bat : " + execRetVal + ". (LibAdm.RunCreateUserMainNT)" + Config.LocalPlatformBr + strErr);
                return execRetVal;
            }

            TraceHelper.Info("Execution of " + adxCreateX3 + ".bat done. (LibAdm.RunCreateUserMainNT)");
            // Log lines containing "Error" or "ORA-1017:" only produce warnings. Execution still
            // continues to the schema check, which decides the outcome.
            if (new AdxAdmFileHelper(AdxAdmAdxInstall, TraceHelper).AnalyzeLogsShowWarning(logFile, new List<string>() { "Error", "ORA-1017:" }, 1) > 0)

            {
                TraceHelper.Warning("Please check the above error(s), file " + logFile + ", or launch manually this script: "
                    + RemoteMainFolderDir + "\\FILPLAT\\" + adxCreateX3 + ".bat " + "[system password] [SYS SYSDBA password] [Db Folder password]");
                TraceHelper.Warning("Check file '" + tlFile + "' also, if needed.");

                // The extra guidance on remote DBA logins is printed only when BNTiers is set.
                if (BNTiers)
                {

                    TraceHelper.Warning("Remote connections require the database to be configured to allow remote DBA operations.");
                    TraceHelper.Warning("Concerning the error 'ORA-01017: invalid username/password; logon denied' ");
                    TraceHelper.Warning("This is a fairly general error that indicates one of the following:");
                    TraceHelper.Warning("- REMOTE_LOGIN_PASSWORDFILE Is set to NONE");
                    TraceHelper.Warning("- The password file does Not exist");
                    TraceHelper.Warning("- The password supplied does Not match the one in the password file");
                    TraceHelper.Warning("- The password file been changed since the instance was started");
                }
            }

            AdxAdmSolution.AdxSadfsqCli.SetDefaultTimeout();
            // The verification result is upper-cased for the comparison and returned unchanged
            // when it is not OK, after the log is shown.
            execRetVal = RunVerifSchemaBase(ParentFldNameMain);
            if (execRetVal?.ToUpper() != AdxServer.CST_RESPONSE_OK)
            {
                TraceHelper.Error("Error while creating tablespace. Please check file '" + logFile + "' on server, and '" + tlFile + "'. (LibAdm.RunCreateUserMainNT)");
                new AdxAdmFileHelper(AdxAdmAdxInstall, TraceHelper).ShowFileContains(logFile);
                return execRetVal;
            }
            return AdxServer.CST_RESPONSE_OK;
        }

        /// <summary>
        /// Builds a one-call cmd script: echo off, switch to code page 65001 (UTF-8), then run
        /// FILPLAT\&lt;name&gt;.bat with the internal password and a folder password, redirecting
        /// output to &lt;name&gt;.tra. After the script runs, the schema check is repeated.
        /// </summary>
        private string RunCreateUserPGAndSQLNT(string adxCreateUsr)
        {
            SolutionHelper solutionHelper = new SolutionHelper(AdxSolution, XmlComposantRuntime, Cfg);

            TraceHelper.Info("Launching " + adxCreateUsr + ".bat ... (LibAdm.RunCreateUserPGAndSQLNT)");
            solutionHelper.DiagnoseErrorCompliancy(TraceHelper);
            string retCmdBuffer = "@echo off\r\n";
            retCmdBuffer += "chcp 65001>nul\r\n"; // UTF-8
            string dbPwd = SqlInternalPwd;
            string dbFldrPwd = null;
            // The folder password source depends on DbType. Any other type returns NOK before
            // anything runs on the host.
            switch (DbType?.ToUpper())
            {
                case "AZUREPOOL":
                case "SQLSERVER":
                    dbFldrPwd = solutionHelper.GetSqlServerDbFolderPwd();
                    break;
                case "AURORAPGSQL":
                    dbFldrPwd = solutionHelper.GetAuroraDbFolderPwd();
                    break;
                default:
                    TraceHelper.Error("Unknown database type " + DbType + " in RunCreateUserPGAndSQLNT.");
                    return AdxServer.CST_RESPONSE_NOK;
            }
            retCmdBuffer += RemoteMainFolderDir + "\\FILPLAT\\" + adxCreateUsr + ".bat " + dbPwd + "  " +
                                dbFldrPwd + " > " + RemoteMainFolderDir + "\\FILPLAT\\" + adxCreateUsr + ".tra";

            string execRetVal, strOut, strErr;
            execRetVal = AdxAdmSolution.AdxSadfsqCli.RunCmd(retCmdBuffer, out strOut, out strErr);
            // Any standard-error output counts as failure even with an OK response, and the raw
            // response is returned.
            if (execRetVal != AdxServer.CST_RESPONSE_OK || !string.IsNullOrEmpty(strErr))
            {
                if (Config.GDEBUG) TraceHelper.Debug($"Error while launching : {adxCreateUsr}.bat  Error: {strErr}");
                TraceHelper.Error("Error while executing " + adxCreateUsr + ".bat : " + execRetVal + ". (LibAdm.RunCreateUserPGAndSQLNT)" + Config.LocalPlatformBr + strErr);
                return execRetVal;
            }

            TraceHelper.Info("Execution of " + adxCreateUsr + ".bat done.");
            // Creation is judged by re-running the schema check for ParentFldNameMain; the .tra
            // file is only named in the error message.
            execRetVal = RunVerifSchemaBase(ParentFldNameMain);
            if (execRetVal?.ToUpper() != "OK")
            {
                TraceHelper.Error("Error while creating user. Please check file " + RemoteMainFolderDir + "\\FILPLAT\\" + adxCreateUsr + ".tra on server. (LibAdm.RunCreateUserPGAndSQLNT)");
                return execRetVal;
            }

            // Only when userAlreadyExists is set and sqlcmd is available is the adx file rebuilt
            // with the folder password. For Aurora, the pgs files are generated only after
            // CreateAdxFile returned OK. In either case these results replace the "OK" from the
            // check.
            if (userAlreadyExists && solutionHelper.HasSqlCmd())
            {
                switch (DbType?.ToUpper())
                {
                    case "AZUREPOOL":
                    case "SQLSERVER":
                        execRetVal = solutionHelper.CreateAdxFile(ParentFldNameMain, solutionHelper.GetSqlServerDbFolderPwd(), TraceHelper);
                        break;
                    case "AURORAPGSQL":
                        execRetVal = solutionHelper.CreateAdxFile(ParentFldNameMain, solutionHelper.GetAuroraDbFolderPwd(), TraceHelper);
                        if (execRetVal == AdxServer.CST_RESPONSE_OK)
                            execRetVal = GeneratePgsFiles(@"\");
                        break;
                }

            }

            return execRetVal;
        }

        private string GetCreateUserScriptName(string folderName)
        {
            // Example: "X3" gives "_adxcreatex3"; a null folder name gives "_adxcreate".
            return "_adxcreate" + folderName?.ToLower();
        }
    }
}
