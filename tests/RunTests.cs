using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TormeRix.Tests
{
    // Whole runs of the built program, started as a scheduler starts it, against both stand-ins.
    public class RunTests
    {
        /// <summary>
        /// The field initializer runs for every test instance, so each test gets its own empty
        /// temporary folder as the program's working directory.
        /// </summary>
        readonly string workFolder = Directory.CreateTempSubdirectory("tormerix-run-").FullName;

        public RunTests()
        {
            Database.Reset();
            Mail.Clear();
        }

        string LogFile => Path.Combine(workFolder, DateTime.Now.ToString("MM-dd-yyyy") + ".txt");

        void RunProgram()
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "TormeRix.dll"))
            {
                WorkingDirectory = workFolder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var run = Process.Start(start);
            // Standard error is drained asynchronously while standard output is read to the end,
            // so neither pipe can fill up and block the child process before WaitForExit.
            run.StandardError.ReadToEndAsync();
            run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            Thread.Sleep(500); // the relay writes a message after it has acknowledged it
        }

        [Fact]
        public void RunMailsOneSummaryOfEveryJobThatBreaksARule()
        {
            Database.AddJob("Faulted", 4, 120, "2026-12-13 08:00:00");
            Database.AddJob("Late", 0, 45);
            Database.AddJob("Fresh", 0, 10);
            Database.AddJob("Stuck", 1, 300);
            Database.AddLog("Stuck", 90, 2, "Step");
            Database.AddJob("Active", 1, 300);
            Database.AddLog("Active", 5, 2, "Step");
            Database.AddJob("Errored", 5, 300, "2026-12-13 09:00:00");
            Database.AddLog("Errored", 90, 4, "Object reference not set");
            Database.AddJob("Clean", 5, 300, "2026-12-13 09:00:00");
            Database.AddLog("Clean", 90, 2, "Done");

            RunProgram();

            var mail = Assert.Single(Mail.Received());
            Assert.Equal("ZENTETOR Job Health Notification", mail.Subject);
            Assert.Equal(new[] { "operations@example.com", "support@example.com" }, mail.To.Mailboxes.Select(m => m.Address));
            foreach (var name in new[] { "Faulted", "Late", "Stuck", "Errored" })
                Assert.Contains(name + "<br> Job Key: " + name + "-key", mail.HtmlBody);
            // Counting the job-key markers makes sure Fresh, Active and Clean are not in the mail
            // alongside the four jobs that break a rule.
            Assert.Equal(4, mail.HtmlBody.Split("<br> Job Key:").Length - 1);
        }

        [Fact]
        public void RunWithNothingToReportSendsNoMail()
        {
            Database.AddJob("Fresh", 0, 10);
            Database.AddJob("Clean", 5, 300);

            RunProgram();

            Assert.Empty(Mail.Received());
        }

        [Fact]
        public void FailedJobQueryIsLoggedAndMailedToTheAdmin()
        {
            Database.Execute("DROP TABLE Jobs");

            RunProgram();

            Assert.Contains("GetAllJobsRunDetails", File.ReadAllText(LogFile));
            var mail = Assert.Single(Mail.Received());
            Assert.Equal("ZENTETOR backend Job Errored out- Please investigate", mail.Subject);
            Assert.Equal("admin@example.com", Assert.Single(mail.To.Mailboxes).Address);
            Assert.Contains("no such table: Jobs", mail.HtmlBody);
        }

        [Fact]
        public void FailedRobotLogQueryKeepsTheDaysEarlierLogLines()
        {
            // Writing a line first checks that the program appends to the day's log file instead
            // of overwriting it.
            File.WriteAllText(LogFile, "An earlier entry of the day" + Environment.NewLine);
            Database.AddJob("Stuck", 1, 300);
            // Stuck is running, so the hung check has to query RobotLogs, and dropping that table
            // makes that query fail.
            Database.Execute("DROP TABLE RobotLogs");

            RunProgram();

            string log = File.ReadAllText(LogFile);
            Assert.Contains("An earlier entry of the day", log);
            Assert.Contains("IsJobHung", log);
            Assert.Single(Mail.Received());
        }
    }
}
