/*
 * Serves a workflow step that shows a waiting message and then moves on by itself. Without an
 * action parameter it renders a page whose message comes from the workflow's onInput for the given
 * context, plus a timer that calls workflowAction('',1,0). With an action it submits input for
 * that context and writes the next page path with context and name appended. Both modes read the
 * workflow from the ASP.NET session: the first sends a missing one to login, the second writes
 * "invalid session".
 */
using System;
using System.Web;
using System.Web.SessionState;
using comvcLib;

namespace view.mvc
{
    public class formNotify : IHttpHandler,IReadOnlySessionState,IRequiresSessionState
    {

        public void ProcessRequest(HttpContext context)
        {
            context.Response.Expires=-1;
            context.Response.Buffer = true;

            String action = context.Request.QueryString["action"];
            // A missing context parameter converts to 0.
            Int32 webContextSid = Convert.ToInt32(context.Request.QueryString["context"]);

            if(action==null) {
                Icolloa_workflow workflow = (Icolloa_workflow)context.Session["workflow"];
                if(workflow == null) {
                    Global.colloaLogin(context.Application,context.Session,null,context.Response);
                    return;
                }

                try {
                    // The name arrives URL-encoded; it is decoded and HTML-encoded before being
                    // placed into the form head template at "[!name]".
                    context.Response.Write(((String)context.Session["system.form.head"]).Replace("[!name]",context.Server.HtmlEncode(context.Server.UrlDecode(context.Request.QueryString["name"]))));

                    // The Missing values mark each ref argument as not supplied, so after onInput
                    // a timeout still equal to Type.Missing means none was returned.
                    Object oMessage=System.Type.Missing,oTimeout=System.Type.Missing,oScript=System.Reflection.Missing.Value,oScriptSeq=System.Reflection.Missing.Value,oParameter=System.Reflection.Missing.Value;
                    workflow.onInput(webContextSid,ref oMessage,ref oTimeout,ref oScript,ref oScriptSeq,ref oParameter);

                    context.Response.Write("<br><br><p align=center><img src='../images/loading.gif' style='vertical-align:middle'> "+oMessage+"</p>");
                    // Without a returned timeout the timer fires after 1500 ms; a returned 3000
                    // gives setTimeout(..., 3000).
                    context.Response.Write("<script language=javaScript>setTimeout(\"workflowAction('',1,0);\", "+((oTimeout==System.Type.Missing)?"1500":oTimeout)+");formOnLoad();</script>");

                    context.Response.Write(context.Session["system.form.foot"]);
                }catch(Exception ex) {
                    // Buffering was turned on above, so Clear drops the partly written page and
                    // the error page replaces it.
                    context.Response.Clear();

                    context.Response.Write(((String)context.Session["system.form.head"]).Replace("[!name]","Error"));
                    context.Response.Write(((String)context.Application["system.ui.error"]).Replace("[!error]",ex.Message));
                    context.Response.Write(context.Session["system.form.foot"]);
                }
                workflow = null;
                return;
            }

            Icolloa_workflow workflowX = (Icolloa_workflow)context.Session["workflow"];
            if(workflowX == null) {
                context.Response.Write("invalid session");
                return;
            }

            try {
                // The action value itself is not passed on; the submitted value is the constant 1.
                workflowX.submitInput(webContextSid,1);

                Icolloa_context_wrapper context_wrapper = workflowX[webContextSid];
                // For context 7 and name "a b", this writes the wrapper's page path followed by
                // "?context=7&name=a+b".
                context.Response.Write(context_wrapper.onInput()+"?context="+webContextSid+"&name="+context.Server.UrlEncode(context.Request.QueryString["name"]));
                context_wrapper = null;
            }catch(Exception ex) {
                context.Response.Write(ex.Message);
            }
            workflowX=null;
        }

        public bool IsReusable {
            get {
                return true;
            }
        }
    }
}
