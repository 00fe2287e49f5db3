-- Back end's database for MariaDB: the queue that getEmails reads and the procedures that src/ calls.
CREATE DATABASE backend;
USE backend;

CREATE TABLE Emails (
  Emails_ID INT AUTO_INCREMENT PRIMARY KEY,
  Emails_SenderEmailID VARCHAR(255) NOT NULL,
  Emails_Subject VARCHAR(255) NOT NULL,
  Emails_Content TEXT NOT NULL,
  Emails_HasAttachement CHAR(1) NOT NULL DEFAULT 'N'
);

-- One row a recipient: type 'TO' is sent as its own message, 'CC' and 'BC' are copied onto each
-- 'TO' of the same e-mail. Status is empty while the row is queued.
CREATE TABLE EmailRecipients (
  EmailRecipients_ID INT AUTO_INCREMENT PRIMARY KEY,
  EmailRecipients_MainID INT NOT NULL,
  EmailRecipients_RecipientEmailID VARCHAR(255) NOT NULL,
  EmailRecipients_RecipientType VARCHAR(2) NOT NULL DEFAULT 'TO',
  EmailRecipients_Status VARCHAR(1000) NULL,
  EmailRecipients_SentDateTime DATETIME NULL
);

-- EmailAttachment_Path is added to the web1.txt path to give the file.
CREATE TABLE EmailAttachment (
  EmailAttachment_ID INT AUTO_INCREMENT PRIMARY KEY,
  EmailAttachment_MainID INT NOT NULL,
  EmailAttachment_Path VARCHAR(255) NOT NULL
);

CREATE TABLE SmtpSettings (
  SMTPHost VARCHAR(255) NOT NULL,
  Port INT NOT NULL,
  EmailID VARCHAR(255) NOT NULL,
  Password VARCHAR(255) NOT NULL,
  Disclaimer TEXT NOT NULL,
  SSLMode BOOLEAN NOT NULL
);
INSERT INTO SmtpSettings VALUES ('localhost', 2525, 'backend@localhost', 'backend', 'This e-mail was sent by Back end.', FALSE);

-- The pause after a batch in milliseconds (also the count of StopEmail's calls at which it stops), and
-- the process that StopEmail then ends; none is recorded at first.
CREATE TABLE appprocdetail (
  appprocdetail_timeinterval INT NOT NULL,
  appprocdetail_processid INT NULL
);
INSERT INTO appprocdetail VALUES (60000, NULL);

DELIMITER //
CREATE PROCEDURE getEmails()
BEGIN
  SELECT e.Emails_ID, e.Emails_HasAttachement, e.Emails_SenderEmailID, r.EmailRecipients_ID, r.EmailRecipients_RecipientEmailID,
         e.Emails_Subject, e.Emails_Content, s.SMTPHost, s.Port, s.EmailID, s.Password, s.Disclaimer, s.SSLMode
    FROM EmailRecipients r JOIN Emails e ON e.Emails_ID = r.EmailRecipients_MainID CROSS JOIN SmtpSettings s
    WHERE r.EmailRecipients_RecipientType = 'TO' AND r.EmailRecipients_Status IS NULL;
  SELECT EmailRecipients_MainID, EmailRecipients_RecipientEmailID, EmailRecipients_RecipientType FROM EmailRecipients
    WHERE EmailRecipients_RecipientType IN ('CC', 'BC');
  SELECT EmailAttachment_MainID, EmailAttachment_Path FROM EmailAttachment;
END //

CREATE PROCEDURE SetEmailsStatus(Reason VARCHAR(1000), Emails_ID INT, SentDateTime DATETIME, EmailRecipients_ID INT)
BEGIN
  UPDATE EmailRecipients r SET r.EmailRecipients_Status = Reason, r.EmailRecipients_SentDateTime = SentDateTime
    WHERE r.EmailRecipients_ID = EmailRecipients_ID AND r.EmailRecipients_MainID = Emails_ID;
END //

-- A bounce gives the failed address as Emails_ID; the recipient row is found by EmailRecipients_ID.
CREATE PROCEDURE UpdateEmailsStatus(Reason VARCHAR(1000), Emails_ID VARCHAR(255), SentDateTime DATETIME, EmailRecipients_ID INT)
BEGIN
  UPDATE EmailRecipients r SET r.EmailRecipients_Status = Reason, r.EmailRecipients_SentDateTime = SentDateTime
    WHERE r.EmailRecipients_ID = EmailRecipients_ID;
END //

CREATE PROCEDURE fetchinterval()
BEGIN
  SELECT appprocdetail_timeinterval FROM appprocdetail;
END //

CREATE PROCEDURE fetchprocessid()
BEGIN
  SELECT appprocdetail_processid FROM appprocdetail;
END //
DELIMITER ;

CREATE USER 'backend'@'localhost' IDENTIFIED BY 'backend';
GRANT ALL ON backend.* TO 'backend'@'localhost';
