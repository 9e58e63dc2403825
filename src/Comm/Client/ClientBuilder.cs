using BeldeLix.Console.Resources.Configuration;

namespace BeldeLix.Console.Comm.Client
{
    public static class ClientBuilder
    {
        /// <summary>A client of the server's admin agent, already connected when the agent answers.</summary>
        public static ISadFsq NewSadfsq(IServer server, Config cfg)
        {
            var client = new AdxSadfsqClient(server, cfg);
            client.Connect();
            return client;
        }
    }
}
