using System;
using System.Linq;
using TormeRix;
using Xunit;

namespace TormeRix.Tests
{
    // The per-job checks, on jobs read by GetAllJobsRunDetails through the SQL Server stand-in.
    public class DatabaseTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test and rows
        /// left by an earlier test do not reach the next one.
        /// </summary>
        public DatabaseTests() => Database.Reset();

        [Fact]
        public void AllJobsRunDetailsReturnsEveryColumnTheChecksRead()
        {
            Database.AddJob("Faulted", 4, 90, "2026-01-02 03:04:05");
            Database.AddJob("Pending", 0, 10);

            var jobs = Program.GetAllJobsRunDetails();

            Assert.Equal(new[] { "Name", "Key", "JobKey", "State", "CreationTime", "EndTime", "Info" },
                jobs.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            var faulted = jobs.Rows[0];
            Assert.Equal(new object[] { "Faulted", "Faulted-key", "Faulted-key", 4L, "2026-01-02 03:04:05", "Faulted info" },
                new[] { "Name", "Key", "JobKey", "State", "EndTime", "Info" }.Select(c => faulted[c]));
            Assert.Equal(DBNull.Value, jobs.Rows[1]["EndTime"]);
        }

        [Fact]
        public void RunningJobIsHungWhenItsNewestLogIsOlderThanTheSetting()
        {
            // Stuck's newest log is 90 minutes old and Active's is 5, so the test passes only if
            // the hung threshold lies between those ages. LongRunningReport is expected to be left
            // out even though its only log is 120 minutes old, and StuckButDone is left out
            // because its state is 5, not the running state 1.
            Database.AddJob("Stuck", 1, 300);
            Database.AddLog("Stuck", 120, 2, "Step");
            Database.AddLog("Stuck", 90, 2, "Step");
            Database.AddJob("Active", 1, 300);
            Database.AddLog("Active", 120, 2, "Step");
            Database.AddLog("Active", 5, 2, "Step");
            Database.AddJob("LongRunningReport", 1, 300);
            Database.AddLog("LongRunningReport", 120, 2, "Step");
            Database.AddJob("StuckButDone", 5, 300);
            Database.AddLog("StuckButDone", 120, 2, "Step");

            var hung = Program.GetJobsInRunningModeAndPotentialHung(Program.GetAllJobsRunDetails());

            Assert.Equal(new[] { "Stuck" }, hung.Select(r => r["Name"]));
        }

        [Fact]
        public void SuccessfulJobIsMarkedByAnErrorOrFatalLogThatIsNotHandled()
        {
            // Errored stays reported even though a later level-2 log follows its error, while
            // Handled's level 4 and 5 lines are expected to be ignored because of their message
            // text. Quiet only logs at level 3, and ErroredButFaulted has state 4, so neither is
            // reported.
            Database.AddJob("Errored", 5, 300);
            Database.AddLog("Errored", 100, 4, "Object reference not set");
            Database.AddLog("Errored", 90, 2, "Done");
            Database.AddJob("Fatal", 5, 300);
            Database.AddLog("Fatal", 90, 5, "Robot crashed");
            Database.AddJob("Handled", 5, 300);
            Database.AddLog("Handled", 100, 5, "Throw SystemException");
            Database.AddLog("Handled", 95, 4, "Invoke Workflow failed");
            Database.AddLog("Handled", 90, 4, "Business rule exception Missing invoice");
            Database.AddJob("Quiet", 5, 300);
            Database.AddLog("Quiet", 90, 3, "Retrying the login");
            Database.AddJob("ErroredButFaulted", 4, 300);
            Database.AddLog("ErroredButFaulted", 90, 4, "Object reference not set");

            var errored = Program.GetJobsInSuccessModeWithPotentialError(Program.GetAllJobsRunDetails());

            Assert.Equal(new[] { "Errored", "Fatal" }, errored.Select(r => r["Name"]));
        }
    }
}
