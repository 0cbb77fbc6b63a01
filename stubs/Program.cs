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
            string mailFolder = args.Length > 1 ? args[1] : "mail";
            new SqlServerStandIn(databaseFile).Start();
            MailRelayStandIn.Start(mailFolder);
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:1433, database " + databaseFile);
            Console.WriteLine("Mail relay stand-in on port 25, mail to " + mailFolder);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
