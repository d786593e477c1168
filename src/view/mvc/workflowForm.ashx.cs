/*
 * Serves workflow form pages from the workflow object held in the session. Without an action
 * parameter, it renders the form for the given context: it writes the session's form head with the
 * page name and asks workflow.onInput to fill optional status, body, actions, pre-text and script
 * outputs. It writes each output that came back as a string and ends with a script calling
 * workflowActionsShow and formOnLoad before the form foot. With an action, it submits the view
 * state for that context and action, then writes the address of the next form, built from the
 * context wrapper's onInput result plus the context and name parameters. A missing workflow leads
 * to the login flow when rendering and to a plain text message when submitting.
 */
using System;
using System.Web;
using comvcLib;

namespace view.mvc {
    public class workflowForm : IHttpHandler, System.Web.SessionState.IReadOnlySessionState {

        public void ProcessRequest(HttpContext context) {

            context.Response.Expires = -1;
            context.Response.Buffer = true;

            string action = context.Request.QueryString["action"];
            // Convert.ToInt32 turns a missing context parameter into 0, so a request without one
            // addresses context 0.
            int context_id = Convert.ToInt32(context.Request.QueryString["context"]);

            if (action == null) {
                Icolloa_workflow workflow = (Icolloa_workflow)context.Session["workflow"];
                if (workflow == null) {
                    Global.colloaLogin(context.Application, context.Session, null, context.Response);
                } else {
                    try {
                        context.Response.Write(((string)context.Session["system.form.head"]).Replace("[!name]", context.Server.HtmlEncode(context.Server.UrlDecode(context.Request.QueryString["name"]))));
                        // Type.Missing marks each ref slot as not supplied. A slot the workflow
                        // leaves unset is still Missing rather than a string, so the GetType
                        // checks below skip it.
                        object statusMessage = Type.Missing;
                        object bodyContent = Type.Missing;
                        object bottomActions = Type.Missing;
                        object bodyScriptFragment = Type.Missing;
                        object bottomPreText = Type.Missing;
                        workflow.onInput(context_id, ref statusMessage, ref bodyContent, ref bottomActions, ref bottomPreText, ref bodyScriptFragment);
                        if (statusMessage.GetType() == typeof(string)) {
                            context.Response.Write("<p><img src='../images/information.gif'> " + statusMessage + "</p>");
                        }
                        if (bodyContent.GetType() == typeof(string)) {
                            context.Response.Write("<form onsubmit='return false;'>" + bodyContent + "</form>");
                            // This second, otherwise empty form carries the hidden viewState field
                            // used for posting.
                            context.Response.Write(@"<form method='post'><input type=hidden id=viewState name=viewState></form>");
                        }
                        if (bodyScriptFragment.GetType() == typeof(string)) {
                            context.Response.Write(bodyScriptFragment);
                        }
                        // The output takes the form workflowActionsShow("actions"), or
                        // workflowActionsShow("actions","pre-text") when pre-text is present; only
                        // the pre-text is JavaScript-string-encoded.
                        context.Response.Write("<script language=javaScript>workflowActionsShow(\"");
                        if (bottomActions.GetType() == typeof(string)) {
                            context.Response.Write(bottomActions);
                        }
                        if (bottomPreText.GetType() == typeof(string)) {
                            context.Response.Write("\",\"");
                            context.Response.Write(System.Web.HttpUtility.JavaScriptStringEncode((string)bottomPreText));
                        }
                        context.Response.Write("\");formOnLoad();</script>");
                        context.Response.Write(context.Session["system.form.foot"]);
                    } catch (Exception err) {
                        // Because Buffer is true, Clear discards the partly written form, so the
                        // error page replaces it instead of being appended to it.
                        context.Response.Clear();
                        context.Response.Write(((string)context.Session["system.form.head"]).Replace("[!name]", "Error"));
                        context.Response.Write(((string)context.Application["system.ui.error"]).Replace("[!error]", err.Message));
                        context.Response.Write(context.Session["system.form.foot"]);
                    }
                }
                workflow = null;
                return;
            }

            Icolloa_workflow xworkflow = (Icolloa_workflow)context.Session["workflow"];
            if (xworkflow == null) {
                context.Response.Write("invalid context.Session");
            } else {
                try {
                    object nullObject = Type.Missing;
                    string viewState = context.Request.QueryString["viewState"];;
                    // The view state is taken from the query string if present, otherwise from the
                    // posted form. Only the form value is decoded, and only when htmlEncoded is
                    // present: first through Global.stringDecode, then %0A becomes a newline and
                    // &lt; and &gt; become angle brackets.
                    if (viewState != null) {
                        // A non-numeric action makes Convert.ToInt32 throw, and the catch below
                        // writes that message as the response.
                        xworkflow.submitInput(context_id, Convert.ToInt32(action), context.Request.QueryString["actionName"], viewState, Type.Missing, Type.Missing, Type.Missing);
                    } else {
                        viewState = context.Request.Form["viewState"];
                        if (viewState != null && context.Request.QueryString["htmlEncoded"] != null) {
                            viewState = Global.stringDecode(viewState, 1).Replace("%0A", "\n").Replace("&lt;", "<").Replace("&gt;", ">");
                        }
                        xworkflow.submitInput(context_id, Convert.ToInt32(action), context.Request.QueryString["actionName"], viewState, Type.Missing, Type.Missing, Type.Missing);
                    }
                    // 回應下一個表單
                    Icolloa_context_wrapper context_wrapper = xworkflow[context_id];
                    // The response is an address rather than HTML: the wrapper's onInput result
                    // followed by ?context= and the URL-encoded name, for example
                    // ...?context=7&name=Leave+form. All five ref slots share nullObject, so
                    // whatever the wrapper writes into them is ignored.
                    context.Response.Write(context_wrapper.onInput(
                        ref nullObject, ref nullObject, ref nullObject, ref nullObject, ref nullObject) + "?context=" + context_id + "&name=" + context.Server.UrlEncode(context.Request.QueryString["name"])
                    );
                    context_wrapper = null;
                } catch (Exception err) {
                    context.Response.Write(err.Message);
                }
            }
            xworkflow = null;
        } // end ProcessRequest()

        public bool IsReusable {
            get {
                return true;
            }
        }
    }
}
