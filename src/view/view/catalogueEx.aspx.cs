/*
 * Renders the same catalogue view as the mvc catalogueEx handler, but as a Web Forms page during
 * Page_Load. It uses the page's own Session, Application, Request and Response properties. The
 * steps match: a login fallback, the sid check, expiry by sid, head, child selection, a rights
 * check on both ids, getView2, and the feet. The only difference is that the rights check passes
 * R.Select rather than a literal 0.
 */
namespace view.view
{
    using codataLib;
    using comvcLib;
    using couserLib;
    using System;
    using System.Web;
    using System.Web.UI;

    public class catalogueEx : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Without a catalogue in session, the page defers to colloaLogin. If that returns
            // false, Page_Load stops with nothing more written.
            Icolloa_catalogue catalogue = (Icolloa_catalogue) Session["catalogue"];
            if (catalogue == null)
            {
                if (Global.colloaLogin(Application, Session, Request, Response))
                {
                    catalogue = (Icolloa_catalogue) Session["catalogue"];
                }
                else
                {
                    return;
                }
            }
            // A missing sid becomes 0 and yields the error text instead of a page.
            int sid = Convert.ToInt32(Request.QueryString["sid"]);
            if (sid <= 0)
            {
                Response.Write("error# invalid request");
            }
            else
            {
                // Below 100100 the page expires at once. Otherwise the application's configured
                // expiry applies.
                if (sid < 100100)
                {
                    Response.Expires = -1;
                }
                else
                {
                    Response.Expires = (int) Application["system.ui.expires"];
                }
                Response.Buffer = true;
                // The name value is URL-decoded and then HTML-encoded before it replaces [!name]
                // in the head template.
                Response.Write(((string) Session["system.ui.head"]).Replace("[!name]", Server.HtmlEncode(Server.UrlDecode(Request.QueryString["name"]))));
                // An explicit ex.sid takes precedence over getChildFirst(sid, 1). Only a positive
                // result leads to a rights check and a view.
                int childSid = (Request.QueryString["ex.sid"] != null) ? Convert.ToInt32(Request.QueryString["ex.sid"]) : catalogue.getChildFirst(sid, 1);
                if (childSid > 0)
                {
                    Icolloa_user user = (Icolloa_user) Session["user"];
                    // Both checks must return a positive value before anything from the catalogue
                    // is written.
                    if (user.checkRightObject("catalogueX", childSid, R.Select) > 0 && user.checkRightObject("catalogueX", sid, R.Select) > 0)
                    {
                        Response.Write(Session["system.catalogue.head"]);
                        // The catalogue head is flushed before getView2 runs, so a later exception
                        // is shown as an error block inside the already-sent page.
                        Response.Flush();
                        try
                        {
                            // Without ex.sid in the URL, ex.sid and ex.name for the chosen child
                            // are appended to the query string given to getView2. viewType and
                            // pageRows default to the catalogue's settings.
                            Response.Write(catalogue.getView2(sid, Request.QueryString.ToString() + ((Request.QueryString["ex.sid"] == null) ? ("&ex.sid=" + childSid.ToString() + "&ex.name=" + ((Icolloa_dbs) Application["colloaDbs"]).executeScalar("select name from catalogueX where sid=" + childSid.ToString())) : ""), (Request.QueryString["viewType"] != null) ? Request.QueryString["viewType"] : catalogue.viewType, (Request.QueryString["pageRows"] != null) ? Convert.ToInt32(Request.QueryString["pageRows"]) : catalogue.pageRows));
                        }
                        catch (Exception exception)
                        {
                            Response.Write(((string) Application["system.ui.error"]).Replace("[!error]", exception.Message));
                        }
                        Response.Write(Session["system.catalogue.foot"]);
                    }
                    else
                    {
                        Response.Write(((string) Application["system.ui.error"]).Replace("[!error]", "no right"));
                    }
                    user = null;
                }
                else
                {
                    // With no child, the catalogue head and foot are written back to back.
                    Response.Write(Session["system.catalogue.head"]);
                    Response.Write(Session["system.catalogue.foot"]);
                }
                // The page foot is written on every sid > 0 path.
                Response.Write(Session["system.ui.foot"]);
                catalogue = null;
            }
        }
    }
}
