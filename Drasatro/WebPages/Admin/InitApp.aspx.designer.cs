namespace Drasatro.WebPages.Admin
{
    public partial class InitApp
    {
        protected global::System.Web.UI.WebControls.Button ContinueButton;
    }
}
