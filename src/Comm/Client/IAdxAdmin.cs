using BeldeLix.Console.AdxComponents;

namespace BeldeLix.Console.Comm.Client
{
    /// <summary>Asks the admin agent for a value of its host's environment.</summary>
    public interface IAdxdWhatCli
    {
        string AskWhat(string what);
    }

    /// <summary>The administration of one host through its admin agent, with the host's records.</summary>
    public interface IAdxAdmin
    {
        ISadFsq AdxSadfsqCli { get; }
        IAdxdWhatCli AdxdWhatCli { get; }
        string AdxDirTmp { get; }
        string PfSeparator { get; }
        string Platform { get; }
        string GetHostName();
        string GetAdxInstall(out CAdxInstall adxInstall);
        string SetAdxInstall(CAdxInstall adxInstall);
        string GetListSolutions(out CAdxSolutionList list);
        string SetSaveListSolutions(CAdxSolutionList list);
    }
}
