/*
 * Builds an HTML account-lockout notice and hands it to the e-mail sender. The notice has a
 * subject line, an explanation, an unlock link that carries the provider key as its Id query
 * value, and a closing signature. The test passes once the message reaches the mailbox of the
 * SMTP stand-in (stubs/smtp-stub.sh exports it as SMTP_MAILBOX).
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using NUnit.Framework;
using Drasatro.EmailSenders;

namespace Drasatro.ProvidersTests
{
    [TestFixture]
    class SendEmailTest
    {
        [Test]
        public void SendEmail()
        {
            String applicationName = "ApplicationName";
            String providerKey = "providerKey";
            StringBuilder body = new StringBuilder();
            String subject = "Your " + applicationName + " account has been locked out!";
            // The subject is also placed at the start of the body, with no separator before the
            // greeting.
            body.Append(subject);
            // The two format arguments fill the user-name and attempt-count placeholders with
            // fixed sample text.
            body.Append(string.Format("Hello, {0}.<br />Someone, possibly you, have {1} bad sign in attempts to your " + applicationName +
            " account. Because of this your account was automatically locked out to prevent a possible account password hacking attempt. ", "ada", "dadadsa"));
            body.Append("You can't sign in to " + applicationName + " until your account is unlocked. To unlock your " + applicationName + " account again please click the link below:<br /><br />");
            String url = string.Format("http://www.MyApp.com/Account/UnlockAccount.aspx?Id={0}", providerKey);
            // The same URL fills both the href and the visible link text.
            body.Append(string.Format("<a href='{0}'>{0}</a><br /><br />", url));
            body.Append("If your e-mail client does not allow links then copy & paste the above url into your browser address bar.");
            String signature = string.Format("This e-mail was sent your user account at <a href=\"http://www." + applicationName + ".com\">www." + applicationName + ".com</a> was locked out because of too many bad sign attempt.");
            body.Append(signature);
            String from = "provider.sender@mail.example";
            String password = "<password>";
            IEmailSender sender = new EmailSender();
            string mailbox = Environment.GetEnvironmentVariable("SMTP_MAILBOX");
            string[] before = Directory.GetFiles(mailbox), added = new string[0];
            // The sender address is also the recipient.
            sender.SendAsyncEmail(from, "provider.sender@mail.example", password, "Unlock your MyApp account", body.ToString());
            // The send runs on a background thread: wait up to 10 s for the message to land.
            for (int i = 0; i < 100 && added.Length == 0; i++)
            {
                System.Threading.Thread.Sleep(100);
                added = Directory.GetFiles(mailbox).Except(before).ToArray();
            }
            Assert.AreEqual(1, added.Length);
            StringAssert.Contains("Subject: Unlock your MyApp account", File.ReadAllText(added[0]));

        }
    }
}
