/*
 * Starts a workflow for the "sid" query value and redirects the browser to the page its context
 * returns. A user must be in the session, and login is attempted if not. The user also needs the
 * "workflowX" right on that id, otherwise an error page is built from session and application
 * templates.
 */
using System;
using System.Web;

namespace view.mvc
{
    public class workflow : IHttpHandler, System.Web.SessionState.IReadOnlySessionState, System.Web.SessionState.IRequiresSessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            // An expiry of -1 makes the response already stale, so it is not served from cache.
            context.Response.Expires = -1;
            context.Response.Buffer = true;

            couserLib.Icolloa_user user = (couserLib.Icolloa_user)context.Session["user"];
            if (user == null)
            {
                // If login fails, the handler returns without writing anything itself.
                if (Global.colloaLogin(context.Application, context.Session, context.Request, context.Response))
                {
                    user = (couserLib.Icolloa_user)context.Session["user"];
                }
                else
                {
                    return;
                }
            }
            // A missing "sid" converts to 0, but a non-numeric value throws here, outside the try
            // block.
            int sid = Convert.ToInt32(context.Request.QueryString["sid"]);
            if (user.checkRightObject("workflowX", sid, 0) > 0)
            {
                try
                {
                    comvcLib.Icolloa_workflow wf = (comvcLib.Icolloa_workflow)context.Session["workflow"];
                    // The returned index picks the context below and is passed on as the "context"
                    // query value.
                    int idx = wf.start(sid,context.Request.QueryString.ToString() , context.Request.Form["viewState"]);
                    comvcLib.Icolloa_context_wrapper cx = wf[idx];
                    // With false the request is not ended, so the lines after the redirect still
                    // run.
                    context.Response.Redirect(cx.onInput() + "?context=" + idx + "&name=" + HttpUtility.UrlEncode(context.Request.QueryString["name"]), false);
                    cx = null;
                    wf = null;
                }
                catch (Exception ex)
                {

                    context.Response.Write(((string)context.Session["system.form.head"]).Replace("[!name]", "Error"));
                    // The exception message is HTML-encoded before it is put into the error
                    // template.
                    context.Response.Write(((string)context.Application["system.ui.error"]).Replace("[!error]", HttpUtility.HtmlEncode(ex.Message)));
                    context.Response.Write(context.Session["system.form.foot"]);
                }
                
            }
            else
            {
                context.Response.Write(((string)context.Session["system.form.head"]).Replace("[!name]", "Error"));
                context.Response.Write(((string)context.Application["system.ui.error"]).Replace("[!error]", "no right"));
                context.Response.Write(context.Session["system.form.foot"]);
            }

            user = null;
        }
        /// <summary>
        /// The handler keeps no fields of its own, so one instance can serve many requests.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return true;
            }
        }

    }

}
