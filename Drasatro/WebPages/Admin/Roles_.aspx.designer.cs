namespace Drasatro.WebPages.Admin
{
    public partial class Roles_
    {
        protected global::System.Web.UI.WebControls.Panel NavigationPanel;

        protected global::System.Web.UI.WebControls.Label CurrentPageLabel;

        protected global::System.Web.UI.WebControls.Label TotalPagesLabel;

        protected global::System.Web.UI.WebControls.LinkButton PreviousButton;

        protected global::System.Web.UI.WebControls.LinkButton NextButton;

        protected global::System.Web.UI.WebControls.DataGrid RolesGrid;
    }
}
