namespace BeldeLix.Console.Comm.Client
{
    /// <summary>A host and the port of the service reached on it.</summary>
    public interface IServer
    {
        string GetHostName();
        string GetPort();
        void SetPort(string port);
        string GetUser();
    }
}
