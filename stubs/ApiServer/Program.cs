// Stand-in for the centres' central HTTP server (api/uc/...), which cannot be had here.
// It is not the real server: it answers the routes that SerialPortWPF calls, from the
// seed data in data.json, and keeps what it is sent in memory while it runs.
using System;
using System.IO;
using System.Threading;

namespace ApiServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            using (StubServer.Start(prefix, data))
            {
                Console.WriteLine("Stand-in for the central server, listening on " + prefix + " (Ctrl+C stops it)");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
