/*
 * Builds one HTML message and sends it over SMTP using the host, port, credentials and SSL flag
 * passed in. Failures do not throw; the method returns the exception message in place of
 * "SUCCESS". It also sets a process-wide server certificate callback that accepts a certificate
 * only when there are no SSL policy errors.
 */
using System;
using System.Data;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

public class mailSending
{
    public string SendMailHtmlBody(string From, string To, DataTable CC, String Subject, string Body,
           string SmtpHost, int SmtpPort,
           string CredentialUserName, string CredentialPassword, string Disclaimer, bool Ssl, DataTable attachment, string AttachPath)
    {
        string status = "SUCCESS";
        using MailMessage mm = new MailMessage();
        try
        {
            // The From argument is replaced by the login name, so sender, reply-to and SMTP login
            // are the same address, each with that address as its display name.
            From = CredentialUserName;
            mm.From = new System.Net.Mail.MailAddress(From, From);
            mm.ReplyTo = new System.Net.Mail.MailAddress(From, From);
            mm.To.Add(new System.Net.Mail.MailAddress(To));
            //add CC
            foreach (DataRow dr in CC.Rows)
            {
                if (dr["EmailRecipients_RecipientEmailID"] != DBNull.Value)
                {
                    if (dr["EmailRecipients_RecipientType"].ToString().ToUpper() == "CC")
                        mm.CC.Add(new System.Net.Mail.MailAddress(dr["EmailRecipients_RecipientEmailID"].ToString().Trim()));
                    else if (dr["EmailRecipients_RecipientType"].ToString().ToUpper() == "BC")
                        mm.Bcc.Add(new System.Net.Mail.MailAddress(dr["EmailRecipients_RecipientEmailID"].ToString().Trim()));
                }
            }

            foreach (DataRow dr in attachment.Rows)
            {
                // The two trimmed parts are joined with no separator added, so "C:\files\" and
                // "a.pdf" give "C:\files\a.pdf". The content type is always application/zip.
                mm.Attachments.Add(new Attachment(AttachPath.Trim() + dr["EmailAttachment_Path"].ToString().Trim(), "application/zip"));
            }

            mm.Subject = Subject;
            mm.IsBodyHtml = true;
            // Body and Disclaimer are inserted as raw HTML, with the disclaimer in a second row 50
            // px below in 12 px Verdana.
            mm.Body = "<table width=\"100%\"><tr><td>" + Body + "</td></tr>" +
          "<tr><td style=\"font-family:Verdana;font-size:12px;padding-top:50px;\">" + Disclaimer.ToString() + "</td></tr></table>";
            mm.Priority = MailPriority.High;
            using SmtpClient smt = new SmtpClient();
            // A timeout of Int32.MaxValue milliseconds means Send waits with practically no limit.
            smt.Timeout = Int32.MaxValue;
            smt.Host = SmtpHost;
            smt.Port = SmtpPort;
            smt.EnableSsl = Ssl;
            smt.DeliveryMethod = SmtpDeliveryMethod.Network;
            smt.UseDefaultCredentials = false;
            smt.Credentials = new System.Net.NetworkCredential(CredentialUserName, CredentialPassword);
            // The delegate is created once and kept in a static field. Assigning it to
            // ServicePointManager affects every connection in the process that uses that callback,
            // not just this client.
            if (ValidateServerCertificate == null)
                ValidateServerCertificate = new
                   RemoteCertificateValidationCallback(AcceptValidCertificate);
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
            smt.Send(mm);
        }
        catch (Exception ex)
        {
            // A bad address, a missing attachment file or an SMTP error all end up here, and the
            // caller stores the message as the status reason.
            status = ex.Message;
        }
        return status;

    }
    private static RemoteCertificateValidationCallback ValidateServerCertificate;
    private static bool AcceptValidCertificate(object s, X509Certificate certificate, X509Chain chain,
                              SslPolicyErrors sslPolicyErrors)
    {
        return sslPolicyErrors == SslPolicyErrors.None;
    }
}
