/*
 * Writes a catalogue item over HTTP. The catalogue comes from the session, or, for a non-AJAX
 * request without one, from a session filled by Global.colloaLogin. When the catalogue query value
 * is 0 or missing, the objects value is decrypted with the session's utility object and passed to
 * getItem with no rights check. Any other value needs either the user's catalogueX right or a
 * listing in system.cataloguePortal.rightX. Non-AJAX output is framed by the session's form head
 * and foot.
 */
using System;
using System.Windows.Forms;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;


namespace view.mvc
{
    public class item : System.Web.IHttpHandler, System.Web.SessionState.IReadOnlySessionState, System.Web.SessionState.IRequiresSessionState
    {
        public void ProcessRequest(System.Web.HttpContext context)
        {
            bool requestFromAjax = context.Request.QueryString["_ajax"] != null;

            comvcLib.Icolloa_catalogue catalogue = (comvcLib.Icolloa_catalogue)context.Session["catalogue"];
            if (catalogue == null)
            {
                if (requestFromAjax)
                {
                    // AJAX requests without a session catalogue stop here; no shared application
                    // catalogue is used as a fallback.
                    context.Response.Write("error# invalid context.Session");
                    return;
                }
                else if (Global.colloaLogin(context.Application, context.Session, context.Request, context.Response))
                    catalogue = (comvcLib.Icolloa_catalogue)context.Session["catalogue"];
                else
                    return;
            }

            context.Response.Expires = (int)context.Application["system.ui.expires"];
            context.Response.Buffer = true;
            if (!requestFromAjax)
            {
                context.Response.Write(((string)context.Session["system.form.head"]).Replace("[!name]", context.Server.HtmlEncode(context.Server.UrlDecode(context.Request.QueryString["name"]))));
                // Flush sends the head to the client before getItem runs, and response headers can
                // no longer change after this point.
                context.Response.Flush();
            }
            try
            {
                // Convert.ToInt32 returns 0 for a missing key, so a missing value and "0" both
                // take the first branch. Non-numeric text throws into the catch.
                int sid = Convert.ToInt32(context.Request.QueryString["catalogue"]);
                if (sid == 0)
                {
                    colloaLib.Icolloa_session colloaSession = (colloaLib.Icolloa_session)context.Session["colloa"];
                    cosvrLib.Icolloa_utility utility = (cosvrLib.Icolloa_utility)colloaSession["utility"];
                    // Only in this branch is the objects value decrypted before it reaches
                    // getItem. The full query text is passed alongside it.
                    context.Response.Write(catalogue.getItem(sid, utility.decrypt(context.Request.QueryString["objects"], 1), context.Request.QueryString.ToString()));
                    utility = null;
                    colloaSession = null;
                }
                else
                {
                    couserLib.Icolloa_user user = (couserLib.Icolloa_user)context.Session["user"];
                    // The portal list is matched against the raw query text, not the parsed sid.
                    // For example, catalogue=12 matches ",5,12,", but catalogue=012 parses to 12
                    // and still fails the text match. A null session user throws here and is
                    // reported by the catch.
                    if (user.checkRightObject("catalogueX", sid, 0) > 0 || ((string)context.Application["system.cataloguePortal.rightX"]).IndexOf("," + context.Request.QueryString["catalogue"] + ",") >= 0)
                    {
                        context.Response.Write(catalogue.getItem(sid, context.Request.QueryString["objects"], context.Request.QueryString.ToString()));
                    }
                    else
                        context.Response.Write(((string)context.Application["system.ui.error"]).Replace("[!error]", "no right"));
                    user = null;
                }
            }
            catch (Exception eX)
            {
                // Errors always use the system.ui.error page template, even for AJAX requests.
                context.Response.Write(((string)context.Application["system.ui.error"]).Replace("[!error]", eX.Message));
            }
            if (!requestFromAjax)
            {
                context.Response.Write(context.Session["system.form.foot"]);
            }
            catalogue = null;
        }

        public bool IsReusable
        {
            get
            {
                // Reuse is possible because the handler keeps no state between requests.
                return true;
            }
        }
    }
}
