using System;
using System.IO;

namespace SqlServerStandIn {
internal static class Program {
    /// <summary>
    /// Arguments: the sa password, then optionally the TCP port (1433) and the catalog file
    /// (instance.json beside this program).
    /// </summary>
    private static int Main(string[] args) {
        if (args.Length < 1) {
            Console.Error.WriteLine("usage: SqlServerStandIn.exe SA_PASSWORD [PORT] [CATALOG]");
            return 2;
        }
        int port = args.Length > 1 ? int.Parse(args[1]) : 1433;
        string catalog = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "instance.json");
        using (StandInServer server = new StandInServer(catalog, port, args[0], answerBrowser: true)) {
            Console.WriteLine("SQL Server stand-in on localhost," + server.Port + " and the browser on UDP 1434; Ctrl+C stops it.");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
        return 0;
    }
}
}
