/*
 * Integration tests that run the SendEmail and ReadMail jobs against a live database and mail
 * folders, then check the mail files and the statuses written back. Each test empties the three
 * email tables, seeds rows through Sql, builds a fresh working folder and makes it the current
 * directory before starting a job. Parallel runs are turned off because every test rewrites the
 * same tables, the appprocdetail row and the mail folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The services must run (scripts/services); the tests share the database and the mail folders.
public class JobTests
{
    const string Connection = "Server=localhost;Database=backend;User ID=backend;Password=backend";
    const string Sent = "/var/lib/backend/sent/new";
    /// <summary>
    /// On a platform where backslash is an ordinary character, Path.Combine keeps Share plus a file
    /// name as one file name inside the working folder.
    /// </summary>
    static readonly string Share = @"\\" + Environment.MachineName + @"\emailconnection\";

    // A new working folder holding the two connection files and ..\web.config, as scripts/start lays it out.
    static string WorkingFolder()
    {
        string folder = Directory.CreateTempSubdirectory("backend").FullName;
        // Both connection files hold the same text: the connection string as UTF-16 little-endian
        // bytes, then Base64.
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(Connection));
        File.WriteAllText(Path.Combine(folder, Share + "web.txt"), encoded);
        File.WriteAllText(Path.Combine(folder, Share + "web1.txt"), encoded);
        // The web.config is taken from four directories above the test output and copied into the
        // folder under the name given.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "../../../../web.config"), Path.Combine(folder, @"..\web.config"));
        return folder;
    }

    static object Sql(string sql, object value = null)
    {
        using var connection = new MySqlConnection(Connection);
        connection.Open();
        var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@value", value);
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Attachments and recipients are deleted before the Emails rows they point to.
    /// </summary>
    static void EmptyQueue() => Sql("DELETE FROM EmailAttachment; DELETE FROM EmailRecipients; DELETE FROM Emails;");

    [Fact]
    public void SendsQueuedMailAndRecordsEachResult()
    {
        EmptyQueue();
        // Email 1 has TO, CC and BC recipients, email 2 is flagged 'Y' and has an attachment, and
        // email 3 has only a malformed address.
        Sql("UPDATE appprocdetail SET appprocdetail_timeinterval = 10;" +
            "INSERT INTO Emails VALUES (1, 'sales@example.com', 'Hello', '<b>Hi</b>', 'N'), (2, 'sales@example.com', 'Report', 'See the file', 'Y'), (3, 'sales@example.com', 'Broken', 'x', 'N');" +
            "INSERT INTO EmailRecipients (EmailRecipients_ID, EmailRecipients_MainID, EmailRecipients_RecipientEmailID, EmailRecipients_RecipientType) VALUES" +
            " (1, 1, 'to@example.com', 'TO'), (2, 1, 'cc@example.com', 'CC'), (3, 1, 'bc@example.com', 'BC'), (4, 2, 'boss@example.com', 'TO'), (5, 3, 'not an address', 'TO');" +
            "INSERT INTO EmailAttachment (EmailAttachment_MainID, EmailAttachment_Path) VALUES (2, '-report.zip');");
        foreach (string file in Directory.GetFiles(Sent)) File.Delete(file);
        string folder = WorkingFolder();
        // The row's attachment path '-report.zip' follows the web1.txt name here, so the file is
        // written under that joined name.
        File.WriteAllText(Path.Combine(folder, Share + "web1.txt-report.zip"), "zip bytes");
        Directory.SetCurrentDirectory(folder);

        new SendEmail().Getting_tbl_trans_email();

        string[] sent = Directory.GetFiles(Sent).Select(File.ReadAllText).ToArray();
        // Two files are expected, because email 3 fails on its address and produces none.
        Assert.Equal(2, sent.Length);
        string hello = Assert.Single(sent, m => m.Contains("Subject: Hello [ReferenceID:1]\n"));
        Assert.Contains("To: to@example.com\n", hello);
        Assert.Contains("Cc: cc@example.com\n", hello);
        // The BC address appears only in the envelope list, not in any header.
        Assert.Contains("X-RcptTo: to@example.com, bc@example.com, cc@example.com\n", hello);
        string report = Assert.Single(sent, m => m.Contains("Subject: Report [ReferenceID:4]\n"));
        Assert.Contains("To: boss@example.com\n", report);
        Assert.Contains("Content-Type: application/zip", report);
        Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("zip bytes")), report);
        Assert.Equal("SUCCESS", Sql("SELECT EmailRecipients_Status FROM EmailRecipients WHERE EmailRecipients_ID = 1"));
        Assert.Equal("SUCCESS", Sql("SELECT EmailRecipients_Status FROM EmailRecipients WHERE EmailRecipients_ID = 4"));
        // A failed recipient's status holds the error message in upper case.
        Assert.Equal("THE SPECIFIED STRING IS NOT IN THE FORM REQUIRED FOR AN E-MAIL ADDRESS.",
            Sql("SELECT EmailRecipients_Status FROM EmailRecipients WHERE EmailRecipients_ID = 5"));
    }

    [Fact]
    public async System.Threading.Tasks.Task MarksEachBouncedRecipientAndEmptiesTheMailbox()
    {
        EmptyQueue();
        Sql("INSERT INTO Emails VALUES (1, 'sales@example.com', 'Hello', 'Hi', 'N');" +
            "INSERT INTO EmailRecipients (EmailRecipients_ID, EmailRecipients_MainID, EmailRecipients_RecipientEmailID, EmailRecipients_Status) VALUES" +
            " (1, 1, 'gone@example.com', 'SUCCESS'), (2, 1, 'here@example.com', 'SUCCESS'), (3, 1, 'lost@example.com', 'SUCCESS');");
        string mailbox = "/var/lib/backend/bounces/";
        foreach (string file in Directory.GetFiles(mailbox + "new").Concat(Directory.GetFiles(mailbox + "cur"))) File.Delete(file);
        // The bounces carry r1/r3 addresses, not the seeded ones, so rows 1 and 3 can only be
        // matched through the ReferenceID in the subject.
        foreach (int id in new[] { 1, 3 })
            File.WriteAllText(mailbox + "new/bounce" + id, "X-Failed-Recipients: r" + id + "@example.com\r\nSubject: Undeliverable: Hello [ReferenceID:" + id + "]\r\n\r\n" +
                "The original message:\r\n\r\nTo: r" + id + "@example.com\r\nSubject: Hello [ReferenceID:" + id + "]\r\n\r\nHi\r\n");
        File.WriteAllText(mailbox + "new/other", "Subject: Not a bounce\r\n\r\nHello\r\n");
        Directory.SetCurrentDirectory(WorkingFolder());

        // The job runs on the thread pool so that a hang ends in a TimeoutException after 30
        // seconds instead of blocking the run.
        await System.Threading.Tasks.Task.Run(new ReadMail().readMails).WaitAsync(TimeSpan.FromSeconds(30));

        const string failed = "The email account that you tried to reach does not exist.";
        Assert.Equal(failed, Sql("SELECT EmailRecipients_Status FROM EmailRecipients WHERE EmailRecipients_ID = 1"));
        Assert.Equal("SUCCESS", Sql("SELECT EmailRecipients_Status FROM EmailRecipients WHERE EmailRecipients_ID = 2"));
        Assert.Equal(failed, Sql("SELECT EmailRecipients_Status FROM EmailRecipients WHERE EmailRecipients_ID = 3"));
        // Polls for up to 5 seconds (50 × 100 ms) for cur to empty after readMails returns. The
        // check below then expects even the non-bounce message to be gone.
        for (int wait = 0; wait < 50 && Directory.GetFiles(mailbox + "cur").Length > 0; wait++) System.Threading.Thread.Sleep(100);
        Assert.Empty(Directory.GetFiles(mailbox + "new").Concat(Directory.GetFiles(mailbox + "cur")));
    }

    [Fact]
    public void EndsTheRecordedProcessAndDeletesTheConnectionFilesWhenTheCounterReachesTheInterval()
    {
        EmptyQueue();
        // The interval is saved so that the finally block can restore it.
        object interval = Sql("SELECT appprocdetail_timeinterval FROM appprocdetail");
        using Process recorded = Process.Start("sleep", "600");
        Sql("UPDATE appprocdetail SET appprocdetail_timeinterval = 4, appprocdetail_processid = @value", recorded.Id);
        string folder = WorkingFolder();
        string[] files = { Path.Combine(folder, Share + "web.txt"), Path.Combine(folder, Share + "web1.txt") };
        using Process program = Process.Start(new ProcessStartInfo("dotnet", typeof(SendEmail).Assembly.Location) { WorkingDirectory = folder });
        try
        {
            // After 2 seconds the counter is still below 4, so the sleep process and both files
            // must still exist.
            System.Threading.Thread.Sleep(2000);
            Assert.False(recorded.HasExited);
            Assert.All(files, file => Assert.True(File.Exists(file)));

            // The program must end the recorded process within 10 seconds and then delete both
            // connection files.
            Assert.True(recorded.WaitForExit(10000));
            for (int wait = 0; wait < 50 && files.Any(File.Exists); wait++) System.Threading.Thread.Sleep(100);
            Assert.All(files, file => Assert.False(File.Exists(file)));
        }
        finally
        {
            // Cleanup stops both processes and clears the process id, so later tests see the
            // original interval.
            program.Kill();
            if (!recorded.HasExited) recorded.Kill();
            Sql("UPDATE appprocdetail SET appprocdetail_timeinterval = @value, appprocdetail_processid = NULL", interval);
        }
    }
}
