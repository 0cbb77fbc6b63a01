/*
 * Tests the filters and the mail body on hand-built tables, with no database involved. The Jobs
 * helper builds a table with the column layout the job query returns, typing State as a long. Each
 * job's CreationTime is set the given number of minutes in the past.
 */
using System;
using System.Data;
using System.Linq;
using TormeRix;
using Xunit;

namespace TormeRix.Tests
{
    public class ProgramTests
    {
        // A table shaped like the result of the GetAllJobsRunDetails query.
        static DataTable Jobs(params (string name, long state, int minutesOld)[] jobs)
        {
            var table = new DataTable();
            foreach (var column in new[] { "Name", "Key", "JobKey" })
                table.Columns.Add(column, typeof(string));
            table.Columns.Add("State", typeof(long));
            foreach (var column in new[] { "CreationTime", "EndTime", "Info" })
                table.Columns.Add(column, typeof(string));
            foreach (var (name, state, minutesOld) in jobs)
            {
                // EndTime is an empty string here rather than DBNull, and Key and JobKey are the
                // same name-based value.
                table.Rows.Add(name, name + "-key", name + "-key", state, Database.Utc(minutesOld), "", name + " info");
            }
            return table;
        }

        [Fact]
        public void StoppedStatusKeepsFaultedJobsOnly()
        {
            var rows = Program.GetJobsInStoppedStatus(Jobs(("Faulted", 4, 5), ("Running", 1, 5), ("Done", 5, 5), ("Pending", 0, 5)));

            Assert.Equal(new[] { "Faulted" }, rows.Select(r => r["Name"]));
        }

        [Fact]
        public void PendingJobsAreReportedOnlyPastTheirSla()
        {
            // Late (45 minutes) is reported and Fresh (20 minutes) is not, so the pending SLA lies
            // between the two; the body text below gives it as 30 minutes. LateButRunning is
            // excluded because of its state.
            var rows = Program.GetJobsInPendingStateAndNotStartedWithinSLA(Jobs(("Late", 0, 45), ("Fresh", 0, 20), ("LateButRunning", 1, 45)));

            Assert.Equal(new[] { "Late" }, rows.Select(r => r["Name"]));
        }

        [Fact]
        public void EmailBodyHasHeaderAndOneRowPerJobWithItsStatus()
        {
            var table = Jobs(("Faulted", 4, 5), ("Hung", 1, 5), ("Errored", 5, 5), ("Late", 0, 45));
            DataRow[] Row(int i) => new[] { table.Rows[i] };

            string body = Program.CreateEmailBody(Row(0), Row(1), Row(2), Row(3));

            Assert.StartsWith(" <table", body);
            Assert.Contains("Job Name & Key", body);
            Assert.EndsWith("</table>", body);
            // Five "<tr" openings mean one header row plus one row for each of the four single-row
            // arrays.
            Assert.Equal(5, body.Split("<tr").Length - 1);
            Assert.Contains("Faulted<br> Job Key: Faulted-key</p></td><td bgcolor='#FF3333'><b>Job failed</b>", body);
            Assert.Contains("Hung<br> Job Key: Hung-key</p></td><td bgcolor='#FF3333'><b>Warning. Needs Attention</b>", body);
            Assert.Contains("It appears that the job is hung", body);
            Assert.Contains("errors were found in the logs", body);
            Assert.Contains("has not started (in pending state) since 30 mins", body);
        }
    }
}
