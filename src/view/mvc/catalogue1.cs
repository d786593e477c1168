/*
 * Serves a catalogue view over HTTP. It first finds a catalogue object: from the session; for AJAX
 * requests, from the application-wide session after a referrer host check; otherwise by running
 * Global.colloaLogin. It then resolves the sid and its stype from the query string and writes the
 * output of getView2. Non-AJAX responses are wrapped in the session's form head and foot
 * templates, while AJAX responses are raw and report errors with an "error# " prefix. An entry
 * whose stype is 10 is rendered without any user rights check, and any other entry needs
 * checkRightObject on "catalogueX" to return a positive value.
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
    public class catalogue1 : System.Web.IHttpHandler, System.Web.SessionState.IReadOnlySessionState, System.Web.SessionState.IRequiresSessionState
    {
        public void ProcessRequest(System.Web.HttpContext context)
        {
            // Only the presence of the _ajax key matters, not its value. It selects both the
            // fallback used when the session has no catalogue and the format of error messages.
            bool requestFromAjax = context.Request.QueryString["_ajax"] != null;

            comvcLib.Icolloa_catalogue catalogue = (comvcLib.Icolloa_catalogue)context.Session["catalogue"];
            if (catalogue == null)
            {
                if (requestFromAjax)
                {
                    // The referrer host is wrapped in commas so that it matches only a whole entry
                    // of the comma-separated list: host "a.b" matches ",x,a.b," but not ",xa.b,".
                    // A request with no referrer skips this check entirely.
                    if (context.Request.UrlReferrer != null && ((string)context.Application["system.webService.rightX"]).IndexOf(("," + context.Request.UrlReferrer.Host + ",")) < 0)
                    {
                        context.Response.Write("error# invalid context.Session and no right for system.webService on " + context.Request.UrlReferrer.Host);
                        return;
                    }

                    // AJAX callers without a session catalogue share the catalogue held by the
                    // application-wide session object.
                    catalogue = (comvcLib.Icolloa_catalogue)((colloaLib.Icolloa_session)context.Application["colloaSession"])["catalogue"];
                }
                else if (Global.colloaLogin(context.Application, context.Session, context.Request, context.Response))
                {
                    // colloaLogin is expected to have stored a catalogue in the session when it
                    // returns true. When it returns false the handler returns without writing any
                    // page.
                    catalogue = (comvcLib.Icolloa_catalogue)context.Session["catalogue"];
                }
                else
                    return;
            }

            if (requestFromAjax)
            {
                context.Response.Expires = -1;
                context.Response.Buffer = true;
            }
            else
            {
                context.Response.Expires = (int)context.Application["system.ui.expires"];
                context.Response.Buffer = true;
                // The [!name] placeholder gets the name query value, URL-decoded and then
                // HTML-encoded, so any markup characters in it are written as entities.
                context.Response.Write(((string)context.Session["system.form.head"]).Replace("[!name]", context.Server.HtmlEncode(context.Server.UrlDecode(context.Request.QueryString["name"]))));
            }

            // stype is dynamic because getSidByName fills it by ref with an object. The (long)
            // cast below is therefore resolved at run time against whatever value comes back.
            dynamic stype = 0;
            int sid = 0;
            string sidText = context.Request.QueryString["sid"];
            if (sidText != null)
            {
                // A non-numeric sid makes Convert.ToInt32 throw here, outside any try block, so
                // the exception is not turned into an "error# " message.
                sid = Convert.ToInt32(sidText);
                stype = catalogue.getStypeBySid(sid);
            }
            else
                sid = catalogue.getSidByName(context.Request.QueryString["name"], ref stype);

            // Entries of stype 10 go straight to getView2, while every other stype takes the
            // rights-checked branch below.
            if ((long)stype == 10)
            {
                try
                {
                    // Form fields are appended as unencoded "&key=value" pairs after the query
                    // string. For example, fields a=1 and b=2 add "&a=1&b=2".
                    String data = "";
                    for (int i = 0; i < context.Request.Form.Count; i++)
                        data += "&" + context.Request.Form.GetKey(i) + "=" + context.Request.Form[i];
                    // With selfDecode present the raw query text is passed as is; otherwise it is
                    // URL-decoded first. viewType and pageRows from the query override the
                    // catalogue's defaults, and a non-numeric pageRows throws into the catch
                    // below.
                    context.Response.Write(catalogue.getView2(sid, (context.Request.QueryString["selfDecode"] != null) ? (context.Request.QueryString.ToString() + data) : (context.Server.UrlDecode(context.Request.QueryString.ToString()) + data), (context.Request.QueryString["viewType"] != null) ? context.Request.QueryString["viewType"] : catalogue.viewType, (context.Request.QueryString["pageRows"] != null) ? Convert.ToInt32(context.Request.QueryString["pageRows"]) : catalogue.pageRows));
                }
                catch (Exception ex)
                {
                    // AJAX callers get "error# message", while page callers get the message placed
                    // into the system.ui.error template.
                    context.Response.Write((requestFromAjax ? "error# " + ex.Message : ((string)context.Application["system.ui.error"]).Replace("[!error]", ex.Message)));
                }
            }
            else
            {
                couserLib.Icolloa_user user = (couserLib.Icolloa_user)context.Session["user"];
                // A missing session user is handled the same way as a user without the right.
                if (user != null && user.checkRightObject("catalogueX", sid, 0) > 0)
                {
                    try
                    {
                        String data = "";
                        for (int i = 0; i < context.Request.Form.Count; i++)
                            data += "&" + context.Request.Form.GetKey(i) + "=" + context.Request.Form[i];
                        context.Response.Write(catalogue.getView2(sid, (context.Request.QueryString["selfDecode"] != null) ? (context.Request.QueryString.ToString() + data) : (context.Server.UrlDecode(context.Request.QueryString.ToString()) + data), (context.Request.QueryString["viewType"] != null) ? context.Request.QueryString["viewType"] : catalogue.viewType, (context.Request.QueryString["pageRows"] != null) ? Convert.ToInt32(context.Request.QueryString["pageRows"]) : catalogue.pageRows));
                    }
                    catch (Exception ex)
                    {
                        context.Response.Write((requestFromAjax ? "error# " + ex.Message : ((string)context.Application["system.ui.error"]).Replace("[!error]", ex.Message)));
                    }
                }
                else
                    context.Response.Write((requestFromAjax ? "error# no right" : ((string)context.Application["system.ui.error"]).Replace("[!error]", "no right")));
                user = null;
            }

            if (!requestFromAjax)
            {
                // The foot closes the page that the head opened, so it is written only when the
                // head was written.
                context.Response.Write(context.Session["system.form.foot"]);
            }
            catalogue = null;
        }

        public bool IsReusable
        {
            get
            {
                // One instance may serve many requests because the handler keeps no fields and all
                // of its state lives in locals.
                return true;
            }
        }
    }
}
