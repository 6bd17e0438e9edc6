/*
 * Sends a plain-text e-mail over SMTP on a background thread, so the caller returns at once and
 * never learns whether delivery worked. The thread runs the private send and traces any failure
 * instead of letting it escape.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading;
using System.Security.Policy;

namespace Drasatro.EmailSenders
{
    public class EmailSender : IEmailSender
    {
        public void SendAsyncEmail(string from, string to, string password, string subject, string body)
        {
            Thread thread = new Thread(()=>
            {
                // Nobody waits on this thread, and an exception left unhandled here ends the whole process.
                try { SendEmail(to, from, password, subject, body); }
                catch (Exception e) { Trace.TraceError("E-mail to {0} not sent: {1}", to, e); }
            });
            // A background thread does not keep the process alive, so a send still running at exit
            // is dropped.
            thread.IsBackground = true;
            thread.Start();
            
        }
        private void SendEmail(string to, string from, string password, string subject, string body)
        {
            using (MailMessage message = new MailMessage(from, to))
            {
                message.Subject = subject;
                message.Body = body;
                message.IsBodyHtml = false;
                // Host comes from the SmtpHost app setting, or the built-in host if the key is
                // missing; port 587 with SSL applies to either.
                using (SmtpClient client = new SmtpClient(ConfigurationManager.AppSettings["SmtpHost"] ?? "smtp.gmail.com"))
                {
                    client.EnableSsl = true;
                    client.Credentials = new NetworkCredential("mailsenderaccount", password);
                    client.Port = 587;
                    client.Send(message);
                }
            }
        }
    }
}
