using System;
using System.Net.Sockets;
using Parse;

namespace ParseModule
{
    /// <summary>
    /// The Parse server counts as reachable when it accepts a connection within a second.
    /// </summary>
    public static class Reachability
    {
        public static bool IsServerReachable
        {
            get
            {
                Uri server = new Uri(ParseClient.CurrentConfiguration.Server);
                using (TcpClient client = new TcpClient())
                {
                    try
                    {
                        return client.ConnectAsync(server.Host, server.Port).Wait(1000);
                    }
                    catch (AggregateException)
                    {
                        return false;
                    }
                }
            }
        }
    }
}
