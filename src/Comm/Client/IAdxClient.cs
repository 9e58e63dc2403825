/*
 * Declares the contract of a host's admin agent: IAdxClient runs commands and checks or deletes
 * files, and ISadFsq adds the connection, platform facts, timeouts, script runners and file
 * transfer. Callers compare each returned string with AdxServer.CST_RESPONSE_OK.
 * ClientBuilder.NewSadfsq calls Connect before handing the client out, and SolutionHelper opens
 * one per operation in a using block.
 */
using System;

namespace BeldeLix.Console.Comm.Client
{
    /// <summary>
    /// The admin agent of one host: it runs commands and moves files there. Every call answers
    /// AdxServer.CST_RESPONSE_OK or an ERR_ code; a command that ran answers OK whatever its exit
    /// status, and its output comes back in stdOut and stdErr.
    /// </summary>
    public interface IAdxClient
    {
        void SetDefaultTimeout();
        void SetLongTimeout();
        string RunCmd(string command, out string stdOut, out string stdErr);
        string RunUnixCmd(string command, bool asSudoer, out string stdOut, out string stdErr);
        /// <summary>
        /// SolutionHelper.CheckFileExists treats an OK answer as the file existing.
        /// </summary>
        string IsFileExist(string path);
        string DelFile(string path);
        string GetHostName();
    }

    /// <summary>
    /// Disposing it ends the client, so SolutionHelper keeps no connection between its operations.
    /// </summary>
    public interface ISadFsq : IAdxClient, IDisposable
    {
        /// <summary>
        /// IsItSymbolicLinkPath compares this with ConfigCST.CST_UNIX to choose between a shell
        /// test and fsutil.
        /// </summary>
        string Platform { get; }
        /// <summary>
        /// CreateAdxFile joins the application path, folder and file name with it on the remote
        /// host.
        /// </summary>
        string PfSeparator { get; }
        string PfBreakRow { get; }
        string AdxDirTmp { get; }
        bool LogCommandDebug { get; set; }
        /// <summary>
        /// ClientBuilder.NewSadfsq calls this before returning the client.
        /// </summary>
        string Connect();
        bool IsServerConnected();
        string GetPort();
        string GetUser();
        string GetExecutionUser();
        void SetLongTimeout(int timeout);
        int GetLongTimeout();
        int GetReplyTimeout();
        int GetSequenceTimeout();
        string RunDosCmd(string command, out string stdOut, out string stdErr);
        string RunScriptFile(string scriptPath, out string stdOut, out string stdErr);
        string RunPsScriptFile(string scriptPath, string args, out string stdOut, out string stdErr);
        string RunPsCoreCommand(string command, out string stdOut, out string stdErr);
        string RunPsCoreScriptFile(string scriptPath, string args, out string stdOut, out string stdErr);
        string RunPsCoreScriptFile(string scriptPath, bool asSudoer, string args, ref string stdOut, ref string stdErr);
        string RunPsCoreScriptFile(string scriptPath, string args, string preCommand, out string stdOut, out string stdErr);
        string PutFile(string remotePath, string content);
        string PutFile(string remotePath, string content, string encoding);
        string CopyFile(string localPath, string remotePath);
        string CopyFile(string localPath, string remotePath, bool asSudoer);
        string GetFile(string remotePath, string localPath);
        string GetFile(string remotePath, out byte[] content);
        string ReadFile(string path, out string content);
        string GetFileSize(string path, out ulong size);
        string IsFileExistPs1(string path);
    }
}
