/*
 * Starts a workflow task and redirects the browser to the page that takes its input. The workflow
 * object comes from session, and a login through Global.colloaLogin is tried when it is missing. A
 * failure while starting the task is answered with an HTML error page built from session and
 * application templates.
 */
using System;
using System.Web;
using System.Web.SessionState;

namespace view.mvc
{
    public class workflowTask : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.Expires = -1;
            context.Response.Buffer = true;

            comvcLib.Icolloa_workflow oWf = (comvcLib.Icolloa_workflow)context.Session["workflow"];
            if (oWf == null)
            {
                if (Global.colloaLogin(context.Application, context.Session, context.Request, context.Response)) oWf = (comvcLib.Icolloa_workflow)context.Session["workflow"];
                else return;
            }

            // A missing taskSid converts to 0, while a non-numeric one throws here, before the try
            // block.
            int taskSid = Convert.ToInt32(context.Request.QueryString["taskSid"]);
            try
            {
                int iContext = oWf.startTask(taskSid, context.Request.QueryString.ToString(), context.Request.Form["viewState"]);
                comvcLib.Icolloa_context_wrapper oWrapper = oWf[iContext];

                // Passing false lets the request finish normally instead of aborting it, and the
                // target URL carries the new context index and the URL-encoded name.
                context.Response.Redirect(oWrapper.onInput() + "?context=" + iContext + "&name=" + HttpUtility.UrlEncode(context.Request.QueryString["name"]), false);

                oWrapper = null;
            }
            catch (Exception e)
            {
                context.Response.Write(((String)context.Session["system.form.head"]).Replace("[!name]", "Error"));
                context.Response.Write(((String)context.Application["system.ui.error"]).Replace("[!error]", HttpUtility.HtmlEncode(e.Message)));
                context.Response.Write(context.Session["system.form.foot"]);
            }

            oWf = null;
        }

        public bool IsReusable
        {
            get
            {
                return true;
            }
        }
    }
}
