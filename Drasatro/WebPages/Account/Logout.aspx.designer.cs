namespace Drasatro.WebPages.Account
{
    public partial class Logout
    {
        protected global::System.Web.UI.WebControls.Button ContinueButton;
    }
}
