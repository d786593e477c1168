/*
 * Serves one catalogue view as an HTTP handler. It takes the catalogue object from session and, if
 * it is absent, asks Global.colloaLogin to sign the user in first. A positive sid query value
 * selects the catalogue. A child sid is taken from ex.sid or from the catalogue's first child.
 * After both ids pass a rights check on catalogueX, the page is built from session and application
 * HTML fragments around the output of getView2.
 */
namespace view.mvc
{
    using codataLib;
    using comvcLib;
    using couserLib;
    using System;
    using System.Web;
    using System.Web.SessionState;

    /// <summary>
    /// Because of the session interfaces, ASP.NET gives the handler read-only access to session
    /// state, and the handler only reads items from it.
    /// </summary>
    public class catalogueEx : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {
        /// <summary>
        /// Reuse is possible because the class has no fields, so all per-request data lives in
        /// locals.
        /// </summary>
        public bool IsReusable =>
            true;

        public void ProcessRequest(HttpContext context)
        {
            // A null catalogue means the session is not yet set up. When colloaLogin returns
            // false, this method writes nothing more.
            Icolloa_catalogue catalogue = (Icolloa_catalogue) context.Session["catalogue"];
            if (catalogue == null)
            {
                if (Global.colloaLogin(context.Application, context.Session, context.Request, context.Response))
                {
                    catalogue = (Icolloa_catalogue) context.Session["catalogue"];
                }
                else
                {
                    return;
                }
            }
            // Convert.ToInt32 turns a missing sid into 0, which takes the error branch.
            int sid = Convert.ToInt32(context.Request.QueryString["sid"]);
            if (sid <= 0)
            {
                context.Response.Write("error# invalid request");
            }
            else
            {
                // Sids below 100100 expire immediately. Higher sids use the application's
                // configured expiry.
                if (sid < 100100)
                {
                    context.Response.Expires = -1;
                }
                else
                {
                    context.Response.Expires = (int) context.Application["system.ui.expires"];
                }
                // Buffering holds output until the Flush below, or until the request ends.
                context.Response.Buffer = true;
                // The [!name] placeholder in the head template gets the name query value,
                // URL-decoded first and then HTML-encoded.
                context.Response.Write(((string) context.Session["system.ui.head"]).Replace("[!name]", context.Server.HtmlEncode(context.Server.UrlDecode(context.Request.QueryString["name"]))));
                // An explicit ex.sid wins. Otherwise getChildFirst(sid, 1) picks the child, and a
                // result of 0 or less leads to the empty branch below.
                int childSid = (context.Request.QueryString["ex.sid"] != null) ? Convert.ToInt32(context.Request.QueryString["ex.sid"]) : catalogue.getChildFirst(sid, 1);
                if (childSid > 0)
                {
                    Icolloa_user user = (Icolloa_user) context.Session["user"];
                    // Both the child and the parent must get a positive result; a right on only
                    // one is refused.
                    if (user.checkRightObject("catalogueX", childSid, 0) > 0 && user.checkRightObject("catalogueX", sid, 0) > 0)
                    {
                        context.Response.Write(context.Session["system.catalogue.head"]);
                        // Flushing sends the head fragments before getView2 runs, so an exception
                        // from it shows inline as an error block between head and foot.
                        context.Response.Flush();
                        try
                        {
                            // When ex.sid is absent from the URL, ex.sid and ex.name are appended
                            // to the query string passed to getView2. For example, sid=5&name=A
                            // with first child 12 gives sid=5&name=A&ex.sid=12&ex.name= plus that
                            // child's name from catalogueX. viewType and pageRows fall back to the
                            // catalogue's own values.
                            context.Response.Write(catalogue.getView2(sid, context.Request.QueryString.ToString() + ((context.Request.QueryString["ex.sid"] == null) ? ("&ex.sid=" + childSid.ToString() + "&ex.name=" + ((Icolloa_dbs) context.Application["colloaDbs"]).executeScalar("select name from catalogueX where sid=" + childSid.ToString())) : ""), (context.Request.QueryString["viewType"] != null) ? context.Request.QueryString["viewType"] : catalogue.viewType, (context.Request.QueryString["pageRows"] != null) ? Convert.ToInt32(context.Request.QueryString["pageRows"]) : catalogue.pageRows));
                        }
                        catch (Exception exception)
                        {
                            context.Response.Write(((string) context.Application["system.ui.error"]).Replace("[!error]", exception.Message));
                        }
                        context.Response.Write(context.Session["system.catalogue.foot"]);
                    }
                    else
                    {
                        context.Response.Write(((string) context.Application["system.ui.error"]).Replace("[!error]", "no right"));
                    }
                    user = null;
                }
                else
                {
                    // With no child, the catalogue head and foot are written with nothing between
                    // them.
                    context.Response.Write(context.Session["system.catalogue.head"]);
                    context.Response.Write(context.Session["system.catalogue.foot"]);
                }
                // The page foot closes every sid > 0 path, including the refused-rights path.
                context.Response.Write(context.Session["system.ui.foot"]);
                catalogue = null;
            }
        }
    }
}
