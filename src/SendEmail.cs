/*
 * Runs one send pass: it decodes the two connection files, loads pending mail with getEmails,
 * sends each row through mailSending, records the result with SetEmailsStatus, and then sleeps.
 * The sleep lasts for the fetchinterval value after a non-empty batch, or five minutes when
 * nothing is pending. Main's loop waits on this sleep, so it sets the pace of both sending and
 * mailbox reading. Neither this method nor Main catches exceptions, so an unreadable file or a
 * failed query ends the program.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;

public class SendEmail
{
    public void Getting_tbl_trans_email()
    {
        string connectionMain = string.Empty;
        string connectionDefault = string.Empty;
        string temp = string.Empty;
        string result;
        DataView dv_emailRecipients;
        DataView dv_emailAttachment;
        DataTable dt_emailRecipient = new DataTable();
        DataTable dt_attch = new DataTable();
        mailSending mailSend = new mailSending();
        string filePath2;
        string drive = System.Environment.MachineName;
        drive = @"\\" + drive + "\\emailconnection\\web.txt";
        filePath2 = drive;
        string drive1 = System.Environment.MachineName;
        drive1 = @"\\" + drive1 + "\\emailconnection\\web1.txt";
        string path2 = drive1;
        // The same base64 UTF-16 format and share paths that StopEmail reads.
        string readText = File.ReadAllText(filePath2);
        readText = System.Text.Encoding.Unicode.GetString(
                             Convert.FromBase64String(readText));
        string readText1 = File.ReadAllText(path2);
        readText1 = System.Text.Encoding.Unicode.GetString(
                             Convert.FromBase64String(readText1));
        connectionMain = readText.Trim();
        connectionDefault = readText1.Trim();
        DataSet dsEmails = new DataSet();
			int value = 0;
			DataTable dt = new DataTable();
		
        // An empty main connection string skips the whole pass, including the sleep, so Main moves
        // straight on to ReadMail.
        if (connectionMain != "")
        {
         using (SqlConnection db_connectMain = new SqlConnection(connectionMain))
         {
          SqlCommand getEmails = new SqlCommand("getEmails", db_connectMain);
          SqlDataAdapter dataAdapter = new SqlDataAdapter();
          dataAdapter.SelectCommand = getEmails;
          dataAdapter.Fill(dsEmails);
			}
          // Table 0 has one row per email and recipient, table 1 holds recipients and table 2
          // holds attachments, each linked by a MainID column.
          dv_emailRecipients = new DataView(dsEmails.Tables[1]);
          dv_emailAttachment = new DataView(dsEmails.Tables[2]);
          temp = string.Empty;
          DataSet dsInterval = new DataSet();
          if (dsEmails.Tables[0].Rows.Count > 0)
          {
            foreach (DataRow row in dsEmails.Tables[0].Rows)
            {
              // The filter compares against a quoted literal; Emails_ID 17 gives
              // "EmailRecipients_MainID = '17'". ToTable copies the matches into the table passed
              // as the CC and BCC list.
              dv_emailRecipients.RowFilter = "EmailRecipients_MainID = '" + row["Emails_ID"] + "'";
              dt_emailRecipient = dv_emailRecipients.ToTable();
              // Only a "Y" flag, in any case, loads attachments. Otherwise dt_attch is empty,
              // either new or cleared by Reset, so nothing is attached.
              if (row["Emails_HasAttachement"].ToString().ToUpper() == "Y")
              {
                dv_emailAttachment.RowFilter = "EmailAttachment_MainID = '" + row["Emails_ID"] + "'";
                dt_attch = dv_emailAttachment.ToTable();
              }
              // The subject gets the recipient id appended, so "Invoice" with id 42 becomes
              // "Invoice [ReferenceID:42]", the tag ReadMail looks for in bounces.
              result = mailSend.SendMailHtmlBody(row["Emails_SenderEmailID"].ToString(),
                row["EmailRecipients_RecipientEmailID"].ToString(), dt_emailRecipient, row["Emails_Subject"].ToString() + " [ReferenceID:" + row["EmailRecipients_ID"].ToString() + "]", row["Emails_Content"].ToString(), row["SMTPHost"].ToString(), Convert.ToInt32(row["Port"].ToString()),
                  row["EmailID"].ToString(), row["Password"].ToString(), row["Disclaimer"].ToString(), Convert.ToBoolean(row["SSLMode"].ToString()), dt_attch, path2);
               using (SqlConnection updateStatus = new SqlConnection(connectionMain)) 
               { 
                SqlCommand updateEmailStatus = new SqlCommand("SetEmailsStatus", updateStatus);
                                         updateEmailStatus.CommandType = CommandType.StoredProcedure;
                                         // result is "SUCCESS" or the exception message, stored
                                         // upper-cased.
                                         updateEmailStatus.Parameters.AddWithValue("@Reason", result.ToUpper());
                                         updateEmailStatus.Parameters.AddWithValue("@Emails_ID", row["Emails_ID"]);
                                         updateEmailStatus.Parameters.AddWithValue("@SentDateTime", DateTime.Now);
                                         updateEmailStatus.Parameters.AddWithValue("@EmailRecipients_ID", row["EmailRecipients_ID"]);
                                         if (updateStatus.State == System.Data.ConnectionState.Open) updateStatus.Close();
                                         updateStatus.Open();
                                         updateEmailStatus.ExecuteNonQuery();
                                         updateStatus.Close();
                } 
              // Reset removes the rows and columns, so nothing carries over to the next row.
              dt_emailRecipient.Reset();
              dt_attch.Reset();
            }
            using (SqlConnection db_connectDefault = new SqlConnection(connectionMain))
            { 
            SqlCommand getinterval = new SqlCommand("fetchinterval", db_connectDefault);
            getinterval.CommandType = CommandType.StoredProcedure;
            SqlDataAdapter da = new SqlDataAdapter(getinterval);
            da.Fill(dsInterval);
			}
            dt = dsInterval.Tables[0];
            value = (Convert.ToInt32(dt.Rows[0]["appprocdetail_timeinterval"]));
            // The interval is used as milliseconds.
            System.Threading.Thread.Sleep(value);
          }
          else
          {
            // 300000 ms is five minutes.
            System.Threading.Thread.Sleep(300000);
          }
        }
    }
}
