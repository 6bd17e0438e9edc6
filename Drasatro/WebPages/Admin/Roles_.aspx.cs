/*
 * Admin page that lists all roles in a grid, 25 per page, with previous and next links. The
 * current page number survives postbacks only as the CurrentPageLabel text. Each button handler
 * reads that text back, steps it, and calls GetRoles to rebind the grid and the navigation
 * controls.
 */
using System;
using System.Collections;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Drasatro.WebPages.Admin
{
    public partial class Roles_ : System.Web.UI.Page
    {
        const int pageSize = 25;

        int totalRoles;

        int totalPages;

        private int currentPage = 1;

        private void GetRoles()
        {
            ArrayList roles = new ArrayList(Roles.GetAllRoles());

            this.totalRoles = roles.Count;

            // Ceiling division: 60 roles gives (59 / 25) + 1 = 3 pages; with no roles, -1 / 25
            // truncates to 0, so there is still one empty page.
            this.totalPages = ((this.totalRoles - 1) / pageSize) + 1;

            if (this.currentPage > this.totalPages)
            {
                // Reset current page to last page.
                this.currentPage = this.totalPages;

                // Because totalPages is at least 1, this second call takes the else branch unless
                // the role count has changed in the meantime.
                this.GetRoles();
            }
            else
            {
                int startIndex = (this.currentPage - 1) * pageSize;
                // On page 3 of 60 roles, startIndex is 50 and the range takes Math.Min(25, 10) =
                // 10 roles.
                roles = roles.GetRange(startIndex, Math.Min(pageSize, roles.Count - startIndex));

                this.RolesGrid.DataSource = roles;
                this.RolesGrid.DataBind();

                this.CurrentPageLabel.Text = this.currentPage.ToString();

                this.TotalPagesLabel.Text = this.totalPages.ToString();

                this.NextButton.Visible = !(this.currentPage == this.totalPages);

                this.PreviousButton.Visible = !(this.currentPage == 1);

                // If there are no roles, don't show the navigation panel.
                this.NavigationPanel.Visible = this.totalRoles > 0;
            }
        }

        public void NextButton_OnClick(object sender, EventArgs args)
        {
            this.currentPage = Convert.ToInt32(this.CurrentPageLabel.Text) ;

            this.currentPage++;

            this.GetRoles();
        }

        public void PreviousButton_OnClick(object sender, EventArgs args)
        {
            this.currentPage = Convert.ToInt32(this.CurrentPageLabel.Text);

            this.currentPage--;

            this.GetRoles();
        }

        protected void Page_Load(object sender, EventArgs e)
        {

            if (this.IsPostBack)
            {
                return;
            }

            this.GetRoles();
        }
    }
}
