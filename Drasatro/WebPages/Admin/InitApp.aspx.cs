/*
 * Each load of this page, postbacks included, constructs an InitApplication and discards it, so
 * only that constructor's effects matter.
 */
namespace Drasatro.WebPages.Admin
{
    using System;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    using Drasatro.WebPages.Cassandra;

    public partial class InitApp : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            new InitApplication();
        }
    }
}
