/*
 * Sends fixed release or reject emails for account requests. The SMTP server and sender address
 * are read from application settings once, when the class is first used. Both public send methods
 * go through SendEMail, which checks these settings before sending. Each method returns true or
 * false and puts a message for the caller in actionResult.
 */
using System;
using System.Configuration;
using System.Net.Mail;

namespace SOLLAVIA.Common.UserManagement
{
    public class AccountRequestAnswer
    {
        static string smtpServer = ConfigurationManager.AppSettings["SmtpServer"];
        static string emailFrom = ConfigurationManager.AppSettings["AdministratorEmailAccount"];

        static string releaseSubject = "Account request release";
        static string releaseBody = "Your Account request was succesfully released.";

        static string rejectSubject = "Account request reject";
        static string rejectBody = "Your Account request was rejected by administrator.";

        public static bool SendReleaseMessage(string emailTo, ref string actionResult)
        {
            return SendEMail(emailTo, releaseSubject, releaseBody, ref actionResult);
        }

        public static bool SendRejectMessage(string emailTo, ref string actionResult)
        {
            return SendEMail(emailTo, rejectSubject, rejectBody, ref actionResult);
        }

        /// <summary>
        /// Both the server and the sender address must be non-empty; otherwise actionResult gets
        /// the settings error message and the result is false.
        /// </summary>
        public static bool CheckAdministratorEmailAccountSettings(ref string actionResult)
        {
            if (String.IsNullOrEmpty(smtpServer) || String.IsNullOrEmpty(emailFrom))
            {
                actionResult = Messages.EMAIL_SETTINGS_ERROR;
                return false;
            }
            else
                return true;
        }
        
        static bool SendEMail(string emailTo, string subject, string body, ref string actionResult)
        {
            // A failed settings check returns false at once, leaving actionResult as the check set
            // it.
            if (!CheckAdministratorEmailAccountSettings(ref actionResult))
                return false;
            try
            {
                // The using blocks dispose the client and the message once sending ends or throws.
                using (SmtpClient client = new SmtpClient(smtpServer))
                using (MailMessage message = new MailMessage(emailFrom, emailTo, subject, body))
                    client.Send(message);

                // The success text is formatted with the recipient address.
                actionResult = String.Format(Messages.EMAIL_SENT, emailTo);
                return true;
            }
            catch (Exception ex)
            {
                actionResult = ex.Message;
                return false;
            }
        }
    }
}
