/*
 * Code-behind for the registration page. After the RegisterUser wizard creates an account, the
 * handler mails an HTML activation message. The message links to ActivateAccount.aspx with the new
 * user's provider key as Id, then shows the username and a footer. The sender address and password
 * are read from appSettings.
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

    public partial class Register : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Points the wizard's continue button at the page named by ReturnUrl; the value is
            // null when that parameter is absent.
            RegisterUser.ContinueDestinationPageUrl = Request.QueryString["ReturnUrl"];
        }

        /// <summary>
        /// Send user validation email.
        /// </summary>
        private void SendValidationEmail()
        {
            string username = RegisterUser.UserName;
            string receiverEmail = RegisterUser.Email;

            // The new account is looked up again by name to get its provider key; the cast
            // requires the provider to use Guid keys and throws otherwise.
            Guid id = (Guid)Membership.GetUser(username).ProviderUserKey;

            StringBuilder strBuild = new StringBuilder();

            string emailHeader = Resources.Email.EmailHeader.Replace("{0}", "Thank you for creating a MyApp account!");
            strBuild.Append(emailHeader);

            strBuild.Append("Please click the below link to activate your MyApp account and complete your account registration:<br /><br />");

            string link = string.Format("http://www.myapp.example/Account/ActivateAccount.aspx?Id={0}", id);

            // The same URL serves as both href and link text, so it can be copied when links don't
            // work.
            strBuild.Append(string.Format("<a href='{0}'>{0}</a><br /><br />", link));
            strBuild.Append("If your e-mail client does not allow links then copy & paste the above url into your browser address bar.");

            strBuild.Append(string.Format("<br /><br />Username: <span class=\"username\">{0}</span>",
                                          HttpUtility.HtmlEncode(username)));

            const string additionalText = "This e-mail was sent because someone registered an user account at <a href=\"http://www.myapp.example\">www.myapp.example</a>"+
                                          " using this e-mail address.";
            string emailFooter = string.Format(Resources.Email.EmailFooter, additionalText);
            strBuild.Append(emailFooter);

            string fromEmail = ConfigurationManager.AppSettings["fromEmail"];
            string fromPassword = ConfigurationManager.AppSettings["AdminPassword"];

            IEmailSender emailsender = new EmailSender();
            emailsender.SendAsyncEmail(fromEmail, receiverEmail, fromPassword, "Activate your account", strBuild.ToString());
        }

        /// <summary>
        /// Create user event handler.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        protected void RegisterUser_CreatedUser(object sender, EventArgs e)
        {
            // Runs after the wizard has created the user, which SendValidationEmail relies on to
            // find the account by name.
            this.SendValidationEmail();
        }
    }
}
