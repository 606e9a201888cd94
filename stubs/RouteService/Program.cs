// Stand-in for the route helper service (a privileged host service that edits the route table for MateTrans): keeps
// the default routes it is asked for in memory and never touches this machine's routes. It listens on 127.0.0.1
// (--port N, default any free port), prints "route 127.0.0.1:PORT" and runs until stdin closes. Each connection
// carries one request line, "ENABLE ip" (default route via the phone at ip) or "DISABLE ip" (no default route via it),
// answered by "OK" or "ERROR reason"; after each change it prints the routes it keeps, one "0.0.0.0 0.0.0.0 GATEWAY".
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RouteService
{
    internal static class Program
    {
        private static readonly SortedSet<string> sGateways = new SortedSet<string>();

        private static void Main(string[] args)
        {
            int i = Array.IndexOf(args, "--port");
            TcpListener listener = new TcpListener(IPAddress.Loopback, i >= 0 ? int.Parse(args[i + 1]) : 0);
            listener.Start();
            Console.WriteLine("route 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            new Thread(() => { while (true) Serve(listener.AcceptTcpClient()); }) { IsBackground = true }.Start();
            while (Console.In.ReadLine() != null)
            {
            }
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (StreamReader reader = new StreamReader(client.GetStream()))
                using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
                {
                    writer.WriteLine(Handle((reader.ReadLine() ?? "").Split(' ')));
                }
            }
            catch (IOException)
            {
            }
        }

        private static string Handle(string[] request)
        {
            if (request.Length != 2 || !IPAddress.TryParse(request[1], out IPAddress gateway) || gateway.AddressFamily != AddressFamily.InterNetwork)
                return "ERROR bad request";
            lock (sGateways)
            {
                if (request[0] == "ENABLE")
                    sGateways.Add(gateway.ToString());
                else if (request[0] == "DISABLE")
                    sGateways.Remove(gateway.ToString());
                else
                    return "ERROR unknown command " + request[0];
                Console.WriteLine("routes:" + string.Concat(new List<string>(sGateways).ConvertAll(g => " 0.0.0.0 0.0.0.0 " + g)));
            }
            return "OK";
        }
    }
}
