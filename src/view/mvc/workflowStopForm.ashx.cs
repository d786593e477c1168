/*
 * Renders the last form of a workflow context and then stops that context. With no action
 * parameter and a workflow in the session, it writes the form head and lets workflow.onInput fill
 * a body and an actions string. When actions come back, it writes the body inside a form, a post
 * form whose target comes from the context wrapper's fullRequest, and an actions script; otherwise
 * it writes just the body. It then calls workflow.stop on the context before the form foot. A
 * request carrying an action receives an empty response.
 */
using System;
using System.Web;
using comvcLib;

namespace view.mvc {
    public class workflowStopForm : IHttpHandler, System.Web.SessionState.IReadOnlySessionState {

        public void ProcessRequest(HttpContext context) {

            context.Response.Expires = -1;
            context.Response.Buffer = true;

            string action = context.Request.QueryString["action"];
            object nullObject = Type.Missing;

            if (action == null) {
                object bodyContent = Type.Missing;
                object bottomActions = Type.Missing;
                Icolloa_workflow workflow = (Icolloa_workflow)context.Session["workflow"];

                if (workflow == null) {
                    Global.colloaLogin(context.Application, context.Session, null, context.Response);
                } else {

                    context.Response.Write(((string)context.Session["system.form.head"]).Replace("[!name]", context.Server.HtmlEncode(context.Server.UrlDecode(context.Request.QueryString["name"]))));

                    try {
                        int context_id = Convert.ToInt32(context.Request.QueryString["context"]);
                        // The body and actions fill the first two ref slots. The last three share
                        // nullObject, so whatever is written there is discarded.
                        workflow.onInput(context_id, ref bodyContent, ref bottomActions, ref nullObject, ref nullObject, ref nullObject);
                        if (bottomActions.GetType() == typeof(string)) {
                            if (bodyContent.GetType() == typeof(string)) {
                                context.Response.Write("<form onsubmit='return false;'>" + bodyContent + "</form>");
                                Icolloa_context_wrapper context_wrapper = workflow[context_id];
                                // The post target is built as "workflow?" followed by the
                                // wrapper's fullRequest, so a later submit of viewState goes back
                                // through the workflow endpoint for this context.
                                context.Response.Write(@"<form action='workflow?" + context_wrapper.fullRequest + "' method='post'><input type=hidden id=viewState name=viewState></form>");
                                context_wrapper = null;
                            }
                            context.Response.Write("<script language=javaScript>workflowActionsShow('");
                            context.Response.Write(bottomActions);
                            context.Response.Write("');formOnLoad();</script><br>");
                        } else {
                            if (bodyContent.GetType() == typeof(string)) {
                                context.Response.Write(bodyContent);
                            }
                        }
                        // stop is reached only if onInput and the writes succeed. An exception
                        // skips it, and the error template is written instead, still followed by
                        // the form foot.
                        workflow.stop(context_id);
                    } catch (Exception err) {
                        context.Response.Write(((string)context.Application["system.ui.error"]).Replace("[!error]", err.Message));
                    }

                    context.Response.Write(context.Session["system.form.foot"]);
                }
                workflow = null;
            }
        } // end ProcessRequest()

        public bool IsReusable {
            get {
                return true;
            }
        }
    }
}
