/*
 * Code-behind for the password change page. Once the ChangeUserPassword control reports a change,
 * its handler builds an HTML confirmation message for the current user and passes it to an
 * EmailSender. The sender address and password come from appSettings. The body is assembled as
 * header, greeting and footer, in that order.
 */
namespace Drasatro.WebPages.Account
{
    using System;
    using System.Linq;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.Security;
    using System.Text;
    using System.Configuration;

    using Drasatro.EmailSenders;

    public partial class ChangePassword : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Send Password change confirmation mail.
        /// </summary>
        private void SendConfirmationEmail()
        {
            // With no argument, GetUser returns the currently logged-on user; it is fetched twice,
            // once for the name and once for the address.
            string username = Membership.GetUser().UserName;
            string receiverEmail = Membership.GetUser().Email;

            string fromEmail = ConfigurationManager.AppSettings["fromEmail"];
            string subject = "Your MyApp account password has been changed";
            StringBuilder strBuild = new StringBuilder();

            // Replace swaps only the literal {0} token, so any other braces in the header template
            // pass through unchanged; the footer instead goes through string.Format, so its
            // template must be a valid format string.
            string emailHeader = Resources.Email.EmailHeader.Replace("{0}", "Your MyApp account password has been changed");
            strBuild.Append(emailHeader);

            // The username is HTML-encoded because the message body is HTML.
            strBuild.Append(string.Format("Hello, {0}.<br />" +
                                          "Your password has been changed.",
                                          HttpUtility.HtmlEncode(username)));

            const string additionalText = "This e-mail was sent because someone changed a password to an account at <a href=\"http://www.myapp.example\">www.myapp.example</a>" +
                                          " registered to your e-mail address.";
            string emailFooter = string.Format(Resources.Email.EmailFooter, additionalText);
            strBuild.Append(emailFooter);

            string fromPassword = ConfigurationManager.AppSettings["AdminPassword"];

            IEmailSender emailsender = new EmailSender();
            emailsender.SendAsyncEmail(fromEmail, receiverEmail, fromPassword, subject, strBuild.ToString());
        }

        /// <summary>
        /// Password changed event handler.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        protected void ChangeUserPassword_ChangedPassword(object sender, EventArgs e)
        {
            this.SendConfirmationEmail();
        }
    }
}
