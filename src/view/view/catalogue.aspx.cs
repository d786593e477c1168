/*
 * Renders one catalogue view as a full page for the sid in the query, logging in first when the
 * session has no catalogue. Output is wrapped in the session's head and foot templates. The
 * catalogue head, view and foot are added only when the user has Select right on that sid.
 */
using System;
using comvcLib;
using couserLib;

namespace view.view
{
    public partial class catalogue : System.Web.UI.Page
    {
        protected void Page_Load(object sender, System.EventArgs e)
        {
            Icolloa_catalogue catalogue = (Icolloa_catalogue)Session["catalogue"];
            if (catalogue == null) { if (Global.colloaLogin(Application, Session, Request, Response)) catalogue = (Icolloa_catalogue)Session["catalogue"]; else return; }
            // A missing sid converts to 0 and is rejected here.
            int nSid = Convert.ToInt32(Request.QueryString["sid"]); if (nSid <= 0) { Response.Write("error# invalid request"); return; }
            // Sids below 100100 are never cached. Others use the configured expiry.
            if (nSid < 100100) Response.Expires = -1; else Response.Expires = (int)Application["system.ui.expires"];
            Response.Buffer = true;

            Response.Write(((string)Session["system.ui.head"]).Replace("[!name]", Server.HtmlEncode(Server.UrlDecode(Request.QueryString["name"]))));
            Icolloa_user loggedInUser = (Icolloa_user)Session["user"];
            if (loggedInUser.checkRightObject("catalogueX", nSid, R.Select) > 0)
            {
                Response.Write(Session["system.catalogue.head"]);
                // Flushing sends the page head before the view, which may take a while, is built.
                Response.Flush();
                // A failing view is shown inside the error template, so the catalogue foot and
                // page foot are still written.
                try { Response.Write(catalogue.getView2(nSid, Server.UrlDecode(Request.QueryString.ToString()), Request.QueryString["viewType"] != null ? Request.QueryString["viewType"] : catalogue.viewType, Request.QueryString["pageRows"] != null ? Convert.ToInt32(Request.QueryString["pageRows"]) : catalogue.pageRows)); }
                catch (System.Exception error) { Response.Write(((string)Application["system.ui.error"]).Replace("[!error]", error.Message)); }
                Response.Write(Session["system.catalogue.foot"]);
            }
            else Response.Write(((string)Application["system.ui.error"]).Replace("[!error]", "no right"));
            loggedInUser = null;
            Response.Write(Session["system.ui.foot"]);

            catalogue = null;
        }
    }
}
