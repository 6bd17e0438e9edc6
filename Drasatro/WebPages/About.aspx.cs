/*
 * Code-behind for the About page; its load handler is empty, so only the markup renders.
 */
namespace Drasatro.WebPages
{
    using System;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    using EmailSenders;

    public partial class About : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
