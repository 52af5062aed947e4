// Stand-in for the update server: starts Server on 127.0.0.1.
using System;
using System.Threading;

namespace UpdateServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("UpdateServer <port> <release folder>");
                return;
            }
            var server = new Server(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("update server on http://127.0.0.1:" + args[0] + "/ serving " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
