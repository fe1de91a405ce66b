// Stand-in for SQL Server used by the tests and the example, not part of the library.
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>
        /// SqlServerStandIn.exe [port]: listens on 127.0.0.1 (a free port without one), prints the
        /// port, and serves until the process is stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            var serveur = new ServeurTds();
            int port = serveur.Demarrer(args.Length > 0 ? int.Parse(args[0]) : 0);
            Console.WriteLine(port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
