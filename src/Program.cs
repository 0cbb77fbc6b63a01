/*
 * Checks job run records in one SQL Server database and emails an HTML report of jobs that look
 * stopped, hung, falsely successful or stuck pending. Main loads every job row once with
 * GetAllJobsRunDetails and hands that single DataTable to four filters, three of which appSettings
 * can turn off. The hung and false-success filters run a further query per job against a second,
 * log database, built from configured query text with the job key pasted in. CreateEmailBody turns
 * the matching rows into one table and SendEmail delivers it over SMTP. Each step logs failures to
 * a daily file and rethrows, so any error ends in Main's catch, which alerts an admin address
 * instead.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Net.Mail;
using System.Linq;
using System.IO;
using System.Collections.Generic;

namespace TormeRix
{
    /// <summary>
    /// Holds the whole pipeline as static methods; all settings come from appSettings at the moment
    /// each method needs them, with no cached state between calls.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Runs one pass: load, filter, report, then optionally wait for a key press.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // A detector switched off in settings leaves its array null; the email check and
                // CreateEmailBody both treat null the same as empty.
                DataRow[] jobsInStoppedStatus = null;
                DataRow[] jobsinPendingStateAndNotStartedWithinSLA = null;
                DataRow[] jobsRunningWithPotentialHung = null;
                DataRow[] jobsSuccessfulWithPotentialError = null;

                // This single result is shared by all four filters, so the configured query must
                // return every column they read: State, Key, Name, CreationTime, JobKey, EndTime
                // and Info.
                var getAllJobsDetails = GetAllJobsRunDetails();

                //Failed and/or stopped are included in Stopped status along with Stop user action
                jobsInStoppedStatus = GetJobsInStoppedStatus(getAllJobsDetails);

                //Jobs in pending state and not started within SLA time and notify if needed
                if (ConfigurationManager.AppSettings["EnableGetJobsInPendingStateAndNotStartedWithinSLA"] == "Yes")
                {
                    // Only the exact text Yes enables a detector; a missing setting or any other
                    // value leaves it off.
                    jobsinPendingStateAndNotStartedWithinSLA = GetJobsInPendingStateAndNotStartedWithinSLA(getAllJobsDetails);
                }

                //Jobs in running state and potential hung
                if (ConfigurationManager.AppSettings["EnableGetJobsInRunningModeAndPotentialHung"] == "Yes")
                {
                    jobsRunningWithPotentialHung = GetJobsInRunningModeAndPotentialHung(getAllJobsDetails);
                }

                //Jobs in success state but actually errored out at the end of the run
                if (ConfigurationManager.AppSettings["EnableGetJobsInSuccessModeWithPotentialError"] == "Yes")
                {
                    // Each job with State 5 triggers its own query against the log database, so
                    // run time grows with the number of successful jobs returned.
                    jobsSuccessfulWithPotentialError = GetJobsInSuccessModeWithPotentialError(getAllJobsDetails);
                }

                // Send email if there are jobs to include in the email
                if ((jobsInStoppedStatus != null && jobsInStoppedStatus.Length != 0)
                   || (jobsRunningWithPotentialHung != null && jobsRunningWithPotentialHung.Length != 0)
                   || (jobsSuccessfulWithPotentialError != null && jobsSuccessfulWithPotentialError.Length != 0)
                   || (jobsinPendingStateAndNotStartedWithinSLA != null &&  jobsinPendingStateAndNotStartedWithinSLA.Length != 0 )   )
                {
                    // Reached only when at least one of the four arrays holds a row, so a clean
                    // run sends no email at all.
                    var emailbody = CreateEmailBody(jobsInStoppedStatus, jobsRunningWithPotentialHung, jobsSuccessfulWithPotentialError, jobsinPendingStateAndNotStartedWithinSLA);

                    //Send email
                    SendEmail("ZENTETOR Job Health Notification", emailbody, ConfigurationManager.AppSettings["ToEmail"]);
                }

            }
            catch (Exception ex)
            {
                // Any exception from loading, filtering, building or sending lands here; it is
                // logged, then the message and stack trace go to the admin address instead of the
                // normal recipients.
                WriteToLogs("Error occured in Main", ex);

                //Email notification
                SendEmail("ZENTETOR backend Job Errored out- Please investigate", DateTime.Now.ToString() + " " + ex.Message + " " + ex.StackTrace, ConfigurationManager.AppSettings["ZENTETORMonitoringJobAdminEmail"]);
            }
            finally
            {
                // Waits for input when key DebugMode is set to Yes
                if (ConfigurationManager.AppSettings["DebugMode"] == "Yes")
                {
                    // Runs on success and on failure alike, keeping the console open for
                    // inspection when DebugMode is Yes.
                    Console.ReadLine();
                }
            }
        }

        /// <summary>
        /// Returns running jobs (State 1) that are not on the exception list and whose log query
        /// reports them as hung; an empty array means none qualified.
        /// </summary>
        public static DataRow[] GetJobsInRunningModeAndPotentialHung(DataTable getAllJobsDetails)
        {
            Console.WriteLine("GetJobsInRunningModeAndPotentialHung Start");

            List<DataRow> jobsRunningWithPotentialHung = new List<DataRow>();
            try
            {
                // DataTable.Select filters in memory on the already loaded rows; no new database
                // call happens here.
                DataRow[] jobsInRunningStateDT = getAllJobsDetails.Select("State = 1");
                Console.WriteLine("Jobs in running status:  " + jobsInRunningStateDT.Length.ToString());
                if (jobsInRunningStateDT.Length != 0)
                {
                    foreach (DataRow jobsInRunning in jobsInRunningStateDT)
                    {
                        // The exception list is read and split on every loop pass; it must be
                        // present whenever at least one running job exists, since Split is called
                        // on the setting's value.
                        string[] hungJobExceptionProcessNames = ConfigurationManager.AppSettings["OrchestratorHungJobExceptionProcessNames"].Split(';');
                        // A job is skipped only when its Name equals one of the
                        // semicolon-separated entries exactly, with case and surrounding spaces
                        // counting.
                        if (!hungJobExceptionProcessNames.Contains(jobsInRunning["Name"]))
                        {
                            // The job's Key, not its Name, is what IsJobHung pastes into the log
                            // query.
                            if (IsJobHung(jobsInRunning["Key"].ToString()))
                            {
                                jobsRunningWithPotentialHung.Add(jobsInRunning);
                                Console.WriteLine("Jobs hung key:  " + jobsInRunning["Key"].ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteToLogs("GetJobsInRunningModeAndPotentialHung", ex);
                // Rethrowing sends the failure on to Main after this method has written its own
                // log line.
                throw ex;
            }

            Console.WriteLine("GetJobsInRunningModeAndPotentialHung End");

            return jobsRunningWithPotentialHung.ToArray();
        }


        /// <summary>
        /// Decides whether a job looks hung from the age of log timestamps the configured query
        /// returns for its key.
        /// </summary>
        public static bool IsJobHung(string JobKey)
        {
            Console.WriteLine("IsJobHung Start");
            DataTable dtRobotLogData = null;
            bool hung = false;
            SqlConnection myConnection = null;
            try
            {
                string connectionString = ConfigurationManager.AppSettings["UiPathRobotLogDBConnection"];
                myConnection = new SqlConnection(connectionString);
                string sqlcommand = ConfigurationManager.AppSettings["IsJobHungSQLQuery"];
                // The configured query must contain the literal ReplaceText where the key belongs;
                // doubling single quotes keeps a quote inside the key from closing a SQL string
                // literal.
                string safeJobKey = (JobKey ?? string.Empty).Replace("'", "''");

                SqlCommand myCommand = new SqlCommand(sqlcommand.Replace("ReplaceText", safeJobKey), myConnection);
                Console.WriteLine("IsJobHung SQL command:  " + sqlcommand.Replace("ReplaceText", safeJobKey));

                // Thirty seconds per query; a slower query throws and the whole run ends in Main's
                // catch.
                myCommand.CommandTimeout = 30;

                SqlDataAdapter myAdapter = new SqlDataAdapter();
                myAdapter.SelectCommand = myCommand;
                myConnection.Open();
                DataSet myDS = new DataSet();
                // Fill names the result table JobData, which is why Tables[0] below is the table
                // just read.
                myAdapter.Fill(myDS, "JobData");

                // Closing here and again in finally is allowed, since closing an already closed
                // SqlConnection does nothing.
                myConnection.Close();
                dtRobotLogData = myDS.Tables[0];

                if (dtRobotLogData.Rows.Count != 0)
                {

                    for (int j = 0; j < dtRobotLogData.Rows.Count; j++)
                    {
                        if (dtRobotLogData.Rows[j]["Timestamp"].ToString() != null)
                        {
                            // A null Timestamp turns into empty text, which Convert.ToDateTime
                            // rejects with a FormatException, so the run fails rather than
                            // skipping that row.
                            var date = Convert.ToDateTime(dtRobotLogData.Rows[j]["Timestamp"].ToString());

                            Console.WriteLine(dtRobotLogData.Rows[j]["Timestamp"].ToString());
                            // The stored time is compared with UtcNow, so it is read as UTC; a
                            // local-time value would shift the age by the server's UTC offset.
                            TimeSpan timeSinceLastLog = DateTime.UtcNow.Subtract(date);
                            Console.WriteLine(timeSinceLastLog.ToString());
                            // Example: with HungMinuteSetting 30, a timestamp 45 minutes old gives
                            // 45 > 30 and marks the job hung; 30 minutes exactly does not, because
                            // the test is strictly greater.
                            if (timeSinceLastLog.TotalMinutes > Convert.ToDouble(ConfigurationManager.AppSettings["HungMinuteSetting"]))
                            {
                                hung = true;
                                // The first row past the threshold settles the answer; the
                                // remaining rows are not checked.
                                break;
                            }

                        }
                    }
                }

            }
            catch (Exception ex)
            {
                WriteToLogs("IsJobHung", ex);
                // Write log file for troubleshoot
                string logFilePath = ConfigurationManager.AppSettings["LogFilePath"];
                // Appends a second entry to the same daily file WriteToLogs uses, so one failure
                // here produces two lines there.
                using (StreamWriter writer = new StreamWriter(logFilePath + DateTime.Now.ToString("MM-dd-yyyy") + ".txt", true))
                {
                    writer.WriteLine("Error Retrieved data from Orchestrator database" + DateTime.Now.ToString() + " " + ex.Message + " " + ex.StackTrace);
                }

                // Goes on to GetJobsInRunningModeAndPotentialHung, which logs once more before
                // passing it up to Main.
                throw ex;
            }
            finally
            {
                // myConnection is still null if reading a setting or constructing the connection
                // threw, and the original exception then goes on unchanged.
                myConnection?.Close();
            }
            Console.WriteLine("IsJobHung End");
            return hung;
        }


        /// <summary>
        /// Returns jobs with State 5 whose log rows show an error that is not one of the excluded
        /// kinds; the check per job is done by IsJobErrorAtEndofExecution.
        /// </summary>
        public static DataRow[] GetJobsInSuccessModeWithPotentialError(DataTable getAllJobsDetails)
        {
            Console.WriteLine("GetJobsInSuccessModeWithPotentialError Start");

            List<DataRow> jobsSuccessfulWithPotentialErrorDT = new List<DataRow>();
            try
            {
                DataRow[] jobsSuccessfulDT = getAllJobsDetails.Select("State = 5");
                Console.WriteLine("Jobs Success count:  " + jobsSuccessfulDT.Length.ToString());
                if (jobsSuccessfulDT.Length != 0)
                {
                    foreach (DataRow jobsSuccessful in jobsSuccessfulDT)
                    {
                        // The Key column identifies the job in the log database query, as in the
                        // hung check.
                        if (IsJobErrorAtEndofExecution(jobsSuccessful["Key"].ToString()))
                        {
                            jobsSuccessfulWithPotentialErrorDT.Add(jobsSuccessful);
                            Console.WriteLine("Jobs Errored before execution but still marked as Success:  " + jobsSuccessful["Key"].ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteToLogs("GetJobsInSuccessModeWithPotentialError", ex);
                throw ex;
            }
            Console.WriteLine("GetJobsInSuccessModeWithPotentialError End");

            return jobsSuccessfulWithPotentialErrorDT.ToArray();
        }


        /// <summary>
        /// Scans log rows for a job and reports true at the first row with level 4 or 5 whose
        /// message does not begin with one of three excluded prefixes.
        /// </summary>
        public static bool IsJobErrorAtEndofExecution(string JobKey)
        {
            DataTable dtRobotLogData = null;
            bool ErroredAtEndofRun = false;
            SqlConnection myConnection = null;
            Console.WriteLine("IsJobErrorAtEndofExecution Start");
            try
            {
                string connectionString = ConfigurationManager.AppSettings["UiPathRobotLogDBConnection"];
                myConnection = new SqlConnection(connectionString);
                string sqlcommand = ConfigurationManager.AppSettings["IsJobErrorAtEndofExecutionSQLQuery"];
                // Same placeholder and quote doubling as IsJobHung, but with its own configured
                // query text.
                string safeJobKey = (JobKey ?? string.Empty).Replace("'", "''");

                SqlCommand myCommand = new SqlCommand(sqlcommand.Replace("ReplaceText", safeJobKey), myConnection);
                Console.WriteLine("IsJobErrorAtEndofExecution SQL command:  " + sqlcommand.Replace("ReplaceText", safeJobKey));

                myCommand.CommandTimeout = 30;

                SqlDataAdapter myAdapter = new SqlDataAdapter();
                myAdapter.SelectCommand = myCommand;
                myConnection.Open();
                DataSet myDS = new DataSet();
                myAdapter.Fill(myDS, "JobData");
                myConnection.Close();
                dtRobotLogData = myDS.Tables[0];

                if (dtRobotLogData.Rows.Count != 0)
                {
                    foreach (DataRow row in dtRobotLogData.Rows)
                    {
                        // LevelOrdinal is compared as text, so only values whose string form is
                        // exactly 4 or 5 count.
                        if (row["LevelOrdinal"].ToString() == "4" || row["LevelOrdinal"].ToString() == "5")
                        {
                            // Prefixes are matched case-sensitively and include the trailing
                            // space, so a message reading Throw with nothing after it still counts
                            // as an error.
                            if (row["Message"].ToString().StartsWith("Throw ")
                                || row["Message"].ToString().StartsWith("Invoke ")
                                || row["Message"].ToString().StartsWith("Business rule exception "))
                            {
                                // A level 4 or 5 row with an excluded prefix leaves the result
                                // false and the scan moves on to the next row.
                                ErroredAtEndofRun = false;
                            }
                            else
                            {
                                ErroredAtEndofRun = true;
                                // Example: rows at level 5 starting Invoke then at level 4
                                // starting Timeout give false after the first and true at the
                                // second, where the loop stops.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteToLogs("IsJobErrorAtEndofExecution", ex);
                throw ex;
            }
            finally
            {
                myConnection?.Close();
            }
            Console.WriteLine("IsJobErrorAtEndofExecution End");
            return ErroredAtEndofRun;
        }

        /// <summary>
        /// Returns the State 4 rows straight from Select, with no further checks; the array is
        /// empty, not null, when none match.
        /// </summary>
        public static DataRow[] GetJobsInStoppedStatus(DataTable getAllJobsDetails)
        {
            DataRow[] jobsInStoppedStatusDT = null;

            Console.WriteLine("GetJobsInStoppedStatus Start");
            try
            {

                jobsInStoppedStatusDT = getAllJobsDetails.Select("State = 4");

                Console.WriteLine("Jobs in stopped status:  " + jobsInStoppedStatusDT.Length.ToString());


            }
            catch (Exception ex)
            {
                WriteToLogs("GetJobsInStoppedStatus", ex);
                throw ex;
            }

            Console.WriteLine("GetJobsInStoppedStatus End");
            return jobsInStoppedStatusDT;
        }
        /// <summary>
        /// Returns pending jobs (State 0) whose CreationTime is older than PendingMinuteSetting
        /// minutes.
        /// </summary>
        public static DataRow[] GetJobsInPendingStateAndNotStartedWithinSLA(DataTable getAllJobsDetails)
        {
            DataRow[] jobsinPendingStateDT = null;

            Console.WriteLine("GetJobsInPendingStateAndNotStartedWithinSLA Start");

            List<DataRow> jobsinPendingStateAndNotStartedWithinSLADT = new List<DataRow>();
            try
            {

                jobsinPendingStateDT = getAllJobsDetails.Select("State = 0");

                Console.WriteLine("Jobs in Pending status:  " + jobsinPendingStateDT.Length.ToString());


                if (jobsinPendingStateDT.Length != 0)
                {
                    foreach (DataRow jobsinPending in jobsinPendingStateDT)
                    {
                        if (jobsinPending["CreationTime"].ToString() != null)
                        {
                            Console.WriteLine(jobsinPending["CreationTime"].ToString());

                            // As with log timestamps, a null CreationTime becomes empty text and
                            // makes Convert.ToDateTime throw, ending the run in Main's catch.
                            var date = Convert.ToDateTime(jobsinPending["CreationTime"].ToString());
                            TimeSpan timeSinceCreation = DateTime.UtcNow.Subtract(date);
                            Console.WriteLine(timeSinceCreation.ToString());
                            // Example: with PendingMinuteSetting 60, a job created 61 minutes ago
                            // (UTC) is reported, while one created 59 minutes ago is not.
                            if (timeSinceCreation.TotalMinutes > Convert.ToDouble(ConfigurationManager.AppSettings["PendingMinuteSetting"]))
                            {
                                jobsinPendingStateAndNotStartedWithinSLADT.Add(jobsinPending);
                                Console.WriteLine("Job in pending status and > SLA" + jobsinPending["Key"].ToString());
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteToLogs("GetJobsInPendingStateAndNotStartedWithinSLA", ex);
                throw ex;
            }

            Console.WriteLine("GetJobsInPendingStateAndNotStartedWithinSLA End");
            return jobsinPendingStateAndNotStartedWithinSLADT.ToArray();

        }

        /// <summary>
        /// Loads every job row through the GetAllJobsRunDetails query, using the job database
        /// connection rather than the log database used by the per-job checks.
        /// </summary>
        public static DataTable GetAllJobsRunDetails()
        {
            DataTable dtJobStatus = null;
            SqlConnection myConnection = null;
            try
            {
                Console.WriteLine("GetAllJobsRunDetails Start Retrieved data from Orchestrator database");

                string connectionString = ConfigurationManager.AppSettings["UiPathDBConnection"];
                myConnection = new SqlConnection(connectionString);
                string sqlcommand = ConfigurationManager.AppSettings["GetAllJobsRunDetails"];

                // The query text is used as configured, with no placeholder replaced, so it
                // decides by itself which jobs and which time window are checked.
                SqlCommand myCommand = new SqlCommand(sqlcommand, myConnection);
                myCommand.CommandTimeout = 30;

                SqlDataAdapter myAdapter = new SqlDataAdapter();
                myAdapter.SelectCommand = myCommand;
                myConnection.Open();
                DataSet myDS = new DataSet();
                myAdapter.Fill(myDS, "JobData");

                // The returned DataTable stays usable after the connection closes, since Fill
                // copies all rows into memory.
                dtJobStatus = myDS.Tables[0];


                Console.WriteLine("Total Jobs:  " + dtJobStatus.Rows.Count.ToString());
                Console.WriteLine("GetAllJobsRunDetails End Retrieved data from Orchestrator database");
            }
            catch (Exception ex)
            {
                WriteToLogs("GetAllJobsRunDetails", ex);
                throw ex;
            }
            finally
            {
                // Same as the other queries: myConnection is null if the failure happens before it
                // is created, and the real error goes on.
                myConnection?.Close();
            }

            return dtJobStatus;
        }

        //Write logs
        public static void WriteToLogs(string InitialMessage, Exception ex)
        {
            try
            {
                using (StreamWriter w = File.AppendText(ConfigurationManager.AppSettings["LogFilePath"] + DateTime.Now.ToString("MM-dd-yyyy") + ".txt"))
                    w.WriteLine(InitialMessage + DateTime.Now.ToString() + " " + ex.Message + " " + ex.StackTrace);
            }
            catch
            {
                // Any logging failure is swallowed here and only a blank console line appears, so
                // the caller's own exception handling goes on undisturbed.
                Console.WriteLine();
            }


        }

        //create the email body
        public static string CreateEmailBody(DataRow[] jobsInStoppedStatusDT, DataRow[] jobsRunningWithPotentialHungDT, DataRow[] jobsSuccessfulWithPotentialErrorDT, DataRow[] jobsinPendingStateAndNotStartedWithinSLADT)
        {
            string emailbody = "";
            try
            {

                Console.WriteLine("Start Built the email body");

                // The header row is emitted even if every array is empty, though Main only calls
                // this when at least one row exists.
                emailbody = " <table border=" + 1 + " cellpadding=" + 0 + " cellspacing=" + 0 + " width = " + 400 + "><tr bgcolor='#334AFF'><td><b>Job Name & Key</b></td> <td><b>Job Status</b></td> <td> <b> Job End Time (in CST)</b> </td> <td> <b> Description</b> </td></tr>";

                //Create the stopped jobs email body
                if (jobsInStoppedStatusDT != null && jobsInStoppedStatusDT.Length != 0)
                {
                    foreach (DataRow jobsInStopped in jobsInStoppedStatusDT)
                    {
                        // Database nulls come back as DBNull, which renders as empty text; the
                        // null-conditional operator does not change that.
                        emailbody = emailbody + "<tr><td><p>" + jobsInStopped["Name"]?.ToString() + "<br> Job Key: " + jobsInStopped["JobKey"]?.ToString() + "</p></td><td bgcolor='#FF3333'><b>Job failed</b></td><td> " + jobsInStopped["EndTime"].ToString() + "</td> <td> " + jobsInStopped["Info"]?.ToString() + "</td> </tr>";
                    }
                }

                //create the jobs running with potential hung email body
                if (jobsRunningWithPotentialHungDT != null && jobsRunningWithPotentialHungDT.Length != 0)
                {
                    foreach (DataRow jobsRunningWithPotentialHung in jobsRunningWithPotentialHungDT)
                    {
                        // The hung text quotes the current HungMinuteSetting and admin address, so
                        // a setting changed between the check and this point would show the newer
                        // value.
                        emailbody = emailbody + "<tr><td><p>" + jobsRunningWithPotentialHung["Name"]?.ToString() + "<br> Job Key: " + jobsRunningWithPotentialHung["JobKey"]?.ToString() + "</p></td><td bgcolor='#FF3333'><b>Warning. Needs Attention</b></td><td> " + jobsRunningWithPotentialHung["EndTime"].ToString() + "</td> <td> Warning!. It appears that the job is hung based on no active logs being logged since " + ConfigurationManager.AppSettings["HungMinuteSetting"] + " mins. Please review the job and if not an expected case, contact admin " + ConfigurationManager.AppSettings["ZENTETORMonitoringJobAdminEmail"] + " to add this job to exception list. Thank you!. " + jobsRunningWithPotentialHung["Info"]?.ToString() + "</td> </tr>";
                    }
                }

                //create the jobs successful with potential error email body
                if (jobsSuccessfulWithPotentialErrorDT != null && jobsSuccessfulWithPotentialErrorDT.Length != 0)
                {
                    foreach (DataRow jobsSuccessfulWithPotentialError in jobsSuccessfulWithPotentialErrorDT)
                    {
                        emailbody = emailbody + "<tr><td><p>" + jobsSuccessfulWithPotentialError["Name"]?.ToString() + "<br> Job Key: " + jobsSuccessfulWithPotentialError["JobKey"]?.ToString() + "</p></td><td bgcolor='#FFC300'><b>Warning. Needs Attention</b></td><td> " + jobsSuccessfulWithPotentialError["EndTime"].ToString() + "</td> <td> Warning!. It appears that the job is in Success Status but errors were found in the logs indicating that the Bot actually errored.  Please review the job and investigate. Thank you!. " + jobsSuccessfulWithPotentialError["Info"]?.ToString() + "</td> </tr>";
                    }
                }

                //Jobs in pending state and  not started within SLA
                if (jobsinPendingStateAndNotStartedWithinSLADT != null && jobsinPendingStateAndNotStartedWithinSLADT.Length != 0)
                {
                    foreach (DataRow jobsinPendingStateAndNotStartedWithinSLA in jobsinPendingStateAndNotStartedWithinSLADT)
                    {
                        // Pending rows also fill the end time column from EndTime, which may be
                        // empty for a job that has not run.
                        emailbody = emailbody + "<tr><td><p>" + jobsinPendingStateAndNotStartedWithinSLA["Name"]?.ToString() + "<br> Job Key: " + jobsinPendingStateAndNotStartedWithinSLA["JobKey"]?.ToString() + "</p></td><td bgcolor='#FFC300'><b>Warning. Needs Attention</b></td><td> " + jobsinPendingStateAndNotStartedWithinSLA["EndTime"].ToString() + "</td> <td> Warning!. It appears that the job  has not started (in pending state) since " + ConfigurationManager.AppSettings["PendingMinuteSetting"] + " mins. Please review the job and investigate. Thank you!.</td> </tr>";
                    }
                }

                // Closing the table tag is appended only after all four sections, so an exception
                // earlier never returns a half-built body.
                emailbody = emailbody + "</table>";
                Console.WriteLine("End Built the email body");
            }
            catch (Exception ex)
            {
                WriteToLogs("CreateEmailBody", ex);

                Console.WriteLine("Error Create email body" + DateTime.Now.ToString() + " " + ex.Message + " " + ex.StackTrace);
                throw ex;
            }

            return emailbody;
        }


        // Send email
        public static void SendEmail(string emailSubject, string emailBody, string emailTo)
        {
            try
            {
                Console.WriteLine("Start Sent the email");

                using MailMessage mail = new MailMessage();
                using SmtpClient smtpClient = new SmtpClient(ConfigurationManager.AppSettings["SmtpServer"]);
                // The sender address is fixed in code; only the server and recipients come from
                // settings.
                mail.From = new MailAddress("donotreply@mailrelay.example");
                // Recipients are a semicolon separated list; empty entries, such as one left by a
                // trailing semicolon, are skipped.
                string[] emailTo_strAry = emailTo.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // When no addresses survive the split, no recipient is added and SmtpClient.Send
                // throws, which is logged and rethrown below.
                if (emailTo_strAry.Length != 0)
                {
                    foreach (string emailrec in emailTo_strAry)
                    {
                        mail.To.Add(emailrec);
                    }
                }
                mail.Subject = emailSubject;
                mail.Body = emailBody;
                // Must be true, since CreateEmailBody returns HTML markup rather than plain text.
                mail.IsBodyHtml = true;

                // Port 25 is fixed; only the host name comes from SmtpServer.
                smtpClient.Port = 25;
                smtpClient.Send(mail);

                Console.WriteLine("End Sent the email");
            }
            catch (Exception ex)
            {
                WriteToLogs("SendEmail", ex);

                // When called from Main's own catch block, this rethrow leaves Main after its
                // finally block has run.
                throw ex;
            }

        }
    }
}
