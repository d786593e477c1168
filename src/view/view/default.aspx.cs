/*
 * Writes the default page template from application state, with [!view] emptied and [!user] filled
 * with the session user's name.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace view.view
{
    public class _default : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            colloaLib.Icolloa_session oSession = (colloaLib.Icolloa_session)Session["colloa"];
            // A missing session object or a sid of zero or less counts as not logged in and leaves
            // [!user] empty.
            if (oSession == null || oSession.sid <= 0) Response.Write(((string)Application["system.ui.default"]).Replace("[!view]", "").Replace("[!user]", ""));
            else Response.Write(((string)Application["system.ui.default"]).Replace("[!view]", "").Replace("[!user]", oSession.user));

            oSession = null;
        }
    }
}
