/*
 * Reads bounce notices over POP3 on a TLS stream, using server, port and credentials from
 * web.config appSettings, and marks the matching sent emails as failed. After USER, PASS and STAT
 * it retrieves messages from the highest number down to 1. In each message it first looks for an
 * X-Failed-Recipients header and then for a Subject ending in the ReferenceID tag that SendEmail
 * adds. With both found, it calls UpdateEmailsStatus, then marks the message for deletion. QUIT
 * closes the session, and any exception ends the pass quietly.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Net.Security;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

public class ReadMail
{
    public void readMails()
    {
        string temp = string.Empty;
        string connectionMain = string.Empty;
        string response = string.Empty;
        string refEmails_ID = string.Empty;
        string refEmailRecepients_ID = string.Empty;
        string[] strSubject;
        string id = string.Empty;
        try
        {

            string POP = string.Empty;
            string DBConnectionDefault = string.Empty;
            int POPPORT;
            string CredentialUserName = string.Empty;
            string CredentialPassword = string.Empty;
            readWebConfig readConfig = new readWebConfig();
           
            Hashtable htWebconfig = readConfig.OpenWebConfiguration();

            POP = htWebconfig["POP"] as String;
            DBConnectionDefault = htWebconfig["DBConnectionDefault"] as String;
            // A missing key yields null, and Convert.ToInt32 of a null string gives 0.
            POPPORT = Convert.ToInt32(htWebconfig["POPPORT"] as String);
            CredentialUserName = htWebconfig["CredentialUserName"] as String;
            CredentialPassword = htWebconfig["CredentialPassword"] as String;
            using TcpClient client = new TcpClient();
            client.Connect(POP,POPPORT);

            using SslStream sslStream = new SslStream(client.GetStream());
            // The POP host name is the name the server certificate is checked against; a failed
            // handshake throws into the catch.
            sslStream.AuthenticateAsClient(POP);

            StreamReader readText = new StreamReader(sslStream);

            Byte[] temparray = new Byte[1024];
            ASCIIEncoding passText = new ASCIIEncoding();


            ////connection part
            if (client.Connected)
            {
                //authenticate
                response = readText.ReadLine();
                // A POP3 greeting starts with "+OK", so characters 1 and 2 give "OK"; "-ERR" gives
                // "ER".
                response = response.Substring(1, 2);
            }

            if (response == "OK")
            {
                temp = "USER " + CredentialUserName + "\r\n";
                temparray = passText.GetBytes(temp);
                sslStream.Write(temparray, 0, temparray.Length);

                // The replies to USER and PASS are read only to clear them from the stream; their
                // content is not checked.
                response = readText.ReadLine();
                temp = "PASS " + CredentialPassword + "\r\n";
                temparray = passText.GetBytes(temp);
                sslStream.Write(temparray, 0, temparray.Length);
                response = readText.ReadLine();

                //check mail count
                temparray = passText.GetBytes("STAT\r\n");
                sslStream.Write(temparray, 0, temparray.Length);
            }

            // to get the mail count

            string countTotalMails = readText.ReadLine();
            // A STAT reply such as "+OK 3 4520" splits into tokens, and the second one, 3, is the
            // message count.
            int count = ((Convert.ToInt32(countTotalMails.Split(' ').GetValue(1))));

            while (count > 0)
            {
                temparray = passText.GetBytes("RETR " + count + "\r\n");
                sslStream.Write(temparray, 0, temparray.Length);
                // A RETR reply is multi-line and ends with a line holding a single dot; the first
                // line read is the "+OK" status.
                while ((temp = readText.ReadLine()) != null && temp != ".")
                {

                    // Matching is two-stage: every line is tested for X-Failed-Recipients until
                    // one is found, and only later lines are tested for Subject. A Subject that
                    // comes before that header is never seen. The token after the header is what
                    // goes to @Emails_ID.
                    if (refEmails_ID == string.Empty)
                    {
                        response = temp;
                        if (temp.Split(' ').GetValue(0).ToString() == "X-Failed-Recipients:")
                        {
                            refEmails_ID = temp.Split(' ').GetValue(1).ToString();
                        }
                    }
                    else if (id == string.Empty)
                    {
                        if (temp.Split(' ').GetValue(0).ToString() == "Subject:")
                        {
                            strSubject = temp.Split(' ');
                            // Only the last word of the subject is used. For "Subject: Report
                            // [ReferenceID:42]", id is "[ReferenceID:42]", the colon split gives
                            // "[ReferenceID" and "42]", and the bracket split leaves "42". Setting
                            // id stops any further Subject lines from being examined, even when
                            // there is no tag.
                            id = strSubject[strSubject.Length - 1];
                                if (id.Split(':').GetValue(0).ToString() == "[ReferenceID")
                                {
                                    refEmailRecepients_ID = id.Split(':').GetValue(1).ToString();
                                    strSubject = refEmailRecepients_ID.Split(']');
                                    refEmailRecepients_ID = strSubject[0];
                                using (SqlConnection db_inboxClear = new SqlConnection(DBConnectionDefault))
                                {
                                    SqlCommand updateEmailFailure = new SqlCommand("UpdateEmailsStatus", db_inboxClear);
                                    updateEmailFailure.CommandType = CommandType.StoredProcedure;
                                    updateEmailFailure.Parameters.AddWithValue("@Reason", "The email account that you tried to reach does not exist.");
                                    updateEmailFailure.Parameters.AddWithValue("@Emails_ID", refEmails_ID);
                                    updateEmailFailure.Parameters.AddWithValue("@SentDateTime", DateTime.Now);
                                    updateEmailFailure.Parameters.AddWithValue("@EmailRecipients_ID", refEmailRecepients_ID);
                                    if (db_inboxClear.State == System.Data.ConnectionState.Open) db_inboxClear.Close();
                                    db_inboxClear.Open();
                                    updateEmailFailure.ExecuteNonQuery();
                                    db_inboxClear.Close();
                                }
                            }
                        }

                    }
                }
                // Both values are cleared so each message starts the two-stage match afresh.
                refEmails_ID = id = string.Empty;
                // delete the email that is retrieved
                temparray = passText.GetBytes("DELE " + count + "\r\n");
                sslStream.Write(temparray, 0, temparray.Length);
                count--;
            }

            // exit the email thats read
            temparray = passText.GetBytes("QUIT\r\n");
            sslStream.Write(temparray, 0, temparray.Length);
        }


        catch (Exception)
        {
        }

    }

}
