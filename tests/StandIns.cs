using System;
using System.Globalization;
using System.IO;
using System.Linq;
using MimeKit;
using Microsoft.Data.Sqlite;
using TormeRix.Stubs;
using Xunit;

// The tests share one stand-in database, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TormeRix.Tests
{
    // The SQL Server stand-in, started once for the test run on a temporary database file, where
    // App.config's connection strings point; rows go in with parameterized SQL.
    static class Database
    {
        public static readonly string File = Path.Combine(Path.GetTempPath(), "tormerix-tests-" + Guid.NewGuid().ToString("N") + ".db");

        static Database() => new SqlServerStandIn(File).Start();

        public static string Utc(int minutesOld) =>
            DateTime.UtcNow.AddMinutes(-minutesOld).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        public static void Reset()
        {
            Execute("DROP TABLE IF EXISTS Jobs; DROP TABLE IF EXISTS RobotLogs");
            SqlServerStandIn.CreateTables(File);
        }

        public static void AddJob(string name, long state, int minutesOld, string endTime = null) =>
            Execute("INSERT INTO Jobs ([Key], ReleaseName, State, CreationTime, EndTime, Info) VALUES ($p0, $p1, $p2, $p3, $p4, $p5)",
                name + "-key", name, state, Utc(minutesOld), (object)endTime ?? DBNull.Value, name + " info");

        public static void AddLog(string name, int minutesOld, long level, string message) =>
            Execute("INSERT INTO RobotLogs (JobKey, Timestamp, LevelOrdinal, Message) VALUES ($p0, $p1, $p2, $p3)",
                name + "-key", Utc(minutesOld), level, message);

        public static void Execute(string sql, params object[] values)
        {
            using var connection = new SqliteConnection("Data Source=" + File);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("$p" + i, values[i]);
            command.ExecuteNonQuery();
        }
    }

    // The mail relay stand-in, started once for the test run, writing to a temporary folder.
    static class Mail
    {
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "tormerix-tests-mail-" + Guid.NewGuid().ToString("N"));

        static Mail() => MailRelayStandIn.Start(Folder);

        public static void Clear()
        {
            foreach (var file in Directory.GetFiles(Folder)) System.IO.File.Delete(file);
        }

        public static MimeMessage[] Received() =>
            Directory.GetFiles(Folder, "*.eml").Select(file => MimeMessage.Load(file)).ToArray();
    }
}
