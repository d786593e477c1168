/*
 * Fills the oUserList element with a view built by the catalogue object kept in session, or with
 * an error text when the session has none.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace view.flow
{
    public class participants : System.Web.UI.Page
    {
        protected HtmlGenericControl oUserList;

        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Expires = -1;
            comvcLib.Icolloa_catalogue oDoc = (comvcLib.Icolloa_catalogue)Session["catalogue"];
            if (oDoc == null)
            {
                oUserList.InnerHtml = "error# invalid session";
                return;
            }

            // The view id comes from application state, and the view's markup is prepended, so any
            // markup already in oUserList stays after it.
            oUserList.InnerHtml = oDoc.getView((int)Application["form.fieldSource.userX"], "") + oUserList.InnerHtml;

            oDoc = null;
        }
    }
}
