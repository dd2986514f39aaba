// Stand-in for SQL Server, for the setup's connection test: a small TDS server on 127.0.0.1 that
// answers pre-login (no encryption), LOGIN7 and the permission query that the test sends. Its
// logins, databases and permissions come from logins.xml (or the file named on the command line).
using System;
using System.IO;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logins.xml");
            var server = TdsServer.Start(ServerSettings.Load(file));
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0}", server.Port);
            server.Wait();
            return 0;
        }
    }
}
