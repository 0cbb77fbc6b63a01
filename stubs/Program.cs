// Starts the stand-ins: SQL Server on 127.0.0.1:1433 over a SQLite file, and the mail relay on port 25.
// dotnet run --project stubs [-- DATABASE-FILE [MAIL-FOLDER]]   (defaults: jobs.db, mail)
using System;
using System.Threading;

namespace TormeRix.Stubs
{
    class Program
    {
        static void Main(string[] args)
        {
            string databaseFile = args.Length > 0 ? args[0] : "jobs.db";
            new SqlServerStandIn(databaseFile).Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:1433, database " + databaseFile);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
