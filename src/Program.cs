/*
 * Runs the mail service: a one-second timer drives StopEmail on thread-pool threads while Main
 * loops forever, each pass sending queued mail through SendEmail and then reading the mailbox
 * through ReadMail. The pause between passes comes from the Thread.Sleep inside SendEmail.
 * StopEmail, SendEmail and ReadMail each load their own settings and connections. StopEmail reads
 * the same two connection files as SendEmail, and deleting them makes every later read of those
 * files throw.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Timers;
using System.Diagnostics;
using System.Threading;
using System.Net.Sockets;
using System.Net.Security;
using System.Net.Mail;
using System.IO;
using System.Reflection;

class Program
{
    const int SW_RESTORE = 9;
    /// <summary>
    /// Assigned by IsAlreadyRunning; the static field keeps the named mutex object referenced after
    /// that call returns.
    /// </summary>
    private static Mutex mutex;

    public static void Main(string[] args)
    {
        // Elapsed fires repeatedly every 1000 ms on pool threads, so StopEmail runs about once a
        // second alongside the loop below.
        System.Timers.Timer stopTimer = new System.Timers.Timer(1000);
        stopTimer.Elapsed += StopEmail;
        stopTimer.Start();
        // The loop has no exit of its own; the process ends only by being killed or by an
        // unhandled exception.
        while (true)
        {
            SendEmail sendEmail = new SendEmail();
            sendEmail.Getting_tbl_trans_email();
            new ReadMail().readMails();
            GC.Collect();
        }
    }

    public static void StartEmail(Object myObject, EventArgs myEventArgs)
    {
        SendEmail sendEmail = new SendEmail();
        sendEmail.Getting_tbl_trans_email();
    }
    /// <summary>
    /// Shared across timer ticks and incremented once per StopEmail call, so it counts ticks since
    /// start.
    /// </summary>
    static int alarmCounter = 0;
    /// <summary>
    /// Kills the recorded process and deletes both connection files only when alarmCounter, the
    /// count of earlier calls, equals the fetched interval.
    /// </summary>
    public static void StopEmail(Object myObject, EventArgs myEventArgs)
    {
        string connectionMain = string.Empty;
        string connectionDefault = string.Empty;
        string temp = string.Empty;
        string filePath2;
        // Both files sit on the local machine's emailconnection share, for example
        // \\HOST\emailconnection\web.txt and web1.txt.
        string drive = System.Environment.MachineName;
        drive = @"\\" + drive + "\\emailconnection\\web.txt";
        filePath2 = drive;
        string drive1 = System.Environment.MachineName;
        drive1 = @"\\" + drive1 + "\\emailconnection\\web1.txt";
        string path2 = drive1;
        int time = 0;
        DataTable dt = new DataTable();
        // Each file holds base64 of UTF-16 text; decoding and trimming gives the connection
        // string.
        temp = File.ReadAllText(filePath2);
        temp = System.Text.Encoding.Unicode.GetString(
                             Convert.FromBase64String(temp));
         connectionMain = temp.Trim();

        string temp2 = File.ReadAllText(path2);
        temp2 = System.Text.Encoding.Unicode.GetString(
                            Convert.FromBase64String(temp2));
        connectionDefault = temp2.Trim();

        DataSet dsInterval = new DataSet();
   using (SqlConnection db_connectMain = new SqlConnection(connectionMain))
   { 
        // The interval is fetched again on every tick, so a changed value takes effect on the next
        // tick.
        SqlCommand getinterval = new SqlCommand("fetchinterval", db_connectMain);
        getinterval.CommandType = CommandType.StoredProcedure;
        SqlDataAdapter da1 = new SqlDataAdapter(getinterval);
        da1.Fill(dsInterval);
   }
        dt = dsInterval.Tables[0];
        time = (Convert.ToInt32(dt.Rows[0]["appprocdetail_timeinterval"]));
        // Post-increment compares the old count: with time 5, calls one to five see 0 to 4 and the
        // sixth call fires. After that the counter is past time, so the branch runs again only if
        // the interval is later raised to equal the counter.
        if (alarmCounter++ == time)
        {
            DataSet dsProcessId = new DataSet();
            using (SqlConnection db_connectMain = new SqlConnection(connectionMain))
            { 
            SqlCommand getProcessId = new SqlCommand("fetchprocessid", db_connectMain);
            getProcessId.CommandType = CommandType.StoredProcedure;
            SqlDataAdapter da = new SqlDataAdapter(getProcessId);
            da.Fill(dsProcessId);
			}
            DataTable dt1 = new DataTable();
            dt1 = dsProcessId.Tables[0];
            int processid = Convert.ToInt32(dt1.Rows[0]["appprocdetail_processid"]);
            // GetProcessById throws when no process has that id, and then neither Kill nor the
            // deletes run.
            Process requiredProc = Process.GetProcessById(processid);
            requiredProc.Kill();
            File.Delete(filePath2);
            File.Delete(path2);
        }
    }


    /// <summary>
    /// Returns the main window handle of another process with the same name and executable path, or
    /// IntPtr.Zero when none has a window.
    /// </summary>
    private static IntPtr GetCurrentInstanceWindowHandle()
    {
        IntPtr hWnd = IntPtr.Zero;
        Process currentProcess = Process.GetCurrentProcess();
        Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);

        foreach (Process process in processes)
        {
            if ((process.Id != currentProcess.Id) &&
            (process.MainModule.FileName == currentProcess.MainModule.FileName) &&
             (process.MainWindowHandle != IntPtr.Zero))
            {
                hWnd = process.MainWindowHandle;
                break;
            }
        }
        return hWnd;
    }
    private static bool IsAlreadyRunning()
    {
        string strLoc = Assembly.GetExecutingAssembly().Location;
        FileSystemInfo fileInfo = new FileInfo(strLoc);
        string sProcessName = fileInfo.Name;

        bool createdNew;
        // The Global prefix makes the name visible across sessions; the name is the executable's
        // file name. When this call creates the mutex it owns it and releases it at once, so the
        // method returns true only if the mutex already existed.
        mutex = new Mutex(true, "Global\\" + sProcessName, out createdNew);
        if (createdNew)
            mutex.ReleaseMutex();
        return !createdNew;
    }
}
