// Stand-in for the Velnemex payment terminal, a device: dotnet run --project stubs/Terminal -- <port> <currency> [card-wait-ms]
using System;
using System.Threading;

namespace Terminal
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var server = new TerminalServer(int.Parse(args[0]), args[1], args.Length > 2 ? int.Parse(args[2]) : 2000);
            server.Start();
            Console.WriteLine("listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
