/*
 * Serves one catalogue item by asking the session's catalogue object for it and writing the result
 * into the response. When the session has no catalogue, an ajax request gets an error text and any
 * other request first tries a login through Global.colloaLogin. Non-ajax requests are wrapped in
 * the session's form head and foot, with the decoded and HTML-encoded name query value put into
 * the head.
 */
using System;
using colloaLib;
using couserLib;
using comvcLib;
using cosvrLib;

namespace view.view
{
    public partial class item : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Any _ajax value, even an empty one, marks the request as ajax, which skips the login
            // attempt and the form head and foot.
            bool ajax = (Request.QueryString["_ajax"] != null);
            Icolloa_catalogue catalogue = (Icolloa_catalogue)Session["catalogue"];
            if (catalogue == null)
            {
                if (ajax)
                {
                    Response.Write("error# invalid session");
                    return;
                }
                // If the login fails, the page returns without writing anything more; if it
                // succeeds, the catalogue is read from the session again.
                if (Global.colloaLogin(Application, Session, Request, Response))
                    catalogue = (Icolloa_catalogue)Session["catalogue"];
                else
                    return;
            }
            Response.Expires = (int)Application["system.ui.expires"];
            Response.Buffer = true;
            if (!ajax)
            {
                Response.Write(((string)Session["system.form.head"]).Replace("[!name]", Server.HtmlEncode(Server.UrlDecode(Request.QueryString["name"]))));
                // Flushing sends the head to the client before the item is built.
                Response.Flush();
            }
            try
            {
                // A missing catalogue value converts to 0, so it takes the same branch as an
                // explicit 0.
                int catalogueID = Convert.ToInt32(Request.QueryString["catalogue"]);
                if (catalogueID == 0)
                {
                    // Catalogue 0 decrypts the objects value with the session utility instead of
                    // checking a user right.
                    Icolloa_session colloa = (Icolloa_session)Session["colloa"];
                    Icolloa_utility utility = (Icolloa_utility)colloa["utility"];
                    Response.Write(catalogue.getItem(catalogueID, utility.decrypt(Request.QueryString["objects"],1)
                        , Request.QueryString.ToString()));
                    utility = null;
                    colloa = null;
                }
                else
                {
                    Icolloa_user user = (Icolloa_user)Session["user"];
                    // Access needs either a select right on the catalogue or the raw catalogue
                    // value inside the comma-wrapped rightX list; for example, catalogue=12
                    // matches the list ",5,12," through ",12,".
                    if (user.checkRightObject("catalogueX", catalogueID, R.Select) > 0
                        || ((string)Application["system.cataloguePortal.rightX"]).IndexOf("," + Request.QueryString["catalogue"] + ",") >= 0)
                        Response.Write(catalogue.getItem(catalogueID, Request.QueryString["objects"], Request.QueryString.ToString()));
                    else
                        Response.Write(((string)Application["system.ui.error"]).Replace("[!error]", "no right"));
                    user = null;
                }
            }
            catch (Exception ex)
            {
                // Conversion and getItem failures are rendered through the application error
                // template.
                Response.Write(((string)Application["system.ui.error"]).Replace("[!error]", ex.Message));
            }
            if (!ajax)
            {
                Response.Write(Session["system.form.foot"]);
            }
            catalogue = null;
        }
    }
}
