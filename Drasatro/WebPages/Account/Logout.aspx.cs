/*
 * Signs the user out on every load: it drops the forms authentication ticket, ends the session,
 * then redirects to the login page.
 */
namespace Drasatro.WebPages.Account
{
    using System;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.Security;

    public partial class Logout : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            FormsAuthentication.SignOut();
            Session.Abandon();
            FormsAuthentication.RedirectToLoginPage();
        }
    }
}
