// Stand-in replacing the translation hub (not the real server): starts HubServer from the command line.
using System;
using System.Threading;

namespace AldalixHub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var server = new HubServer(port, args.Length > 1 ? args[1] : null);
            server.Start();
            Console.WriteLine("Translation hub stand-in listening on " + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
