using System;
using System.IO;
using System.Net.Sockets;

namespace ContralChannelLibrary
{
    /// <summary>
    /// Asks the route helper service (a privileged host service) to add or remove the default route through the
    /// phone's hotspot, so that without it only the phone's network is reachable. MATETRANS_ROUTE_SERVICE names the
    /// service as host:port; a request is one line "ENABLE ip" or "DISABLE ip", answered by the line "OK" or an error.
    /// </summary>
    internal class ServiceProxy
    {
        public bool EnableInternet(string remoteIP)
        {
            return Request("ENABLE " + remoteIP);
        }

        public bool DisableInternet(string remoteIP)
        {
            return Request("DISABLE " + remoteIP);
        }

        private bool Request(string line)
        {
            try
            {
                string[] ep = Environment.GetEnvironmentVariable("MATETRANS_ROUTE_SERVICE").Split(':');
                using (TcpClient client = new TcpClient(ep[0], int.Parse(ep[1])) { ReceiveTimeout = 10000 })
                using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
                using (StreamReader reader = new StreamReader(client.GetStream()))
                {
                    writer.WriteLine(line);
                    string answer = reader.ReadLine();
                    Log.Instance().Info("ServiceProxy:Request", line + " -> " + answer);
                    return answer == "OK";
                }
            }
            catch (Exception e)
            {
                Log.Instance().Error("ServiceProxy:Request", line + ": route service unavailable: " + e.Message);
                return false;
            }
        }
    }
}
