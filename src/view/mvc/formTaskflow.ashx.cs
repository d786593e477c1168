/*
 * Serves a workflow form, with two modes chosen by the "action" query parameter. Without an
 * action, it asks the session's workflow object for the form data of the given context id through
 * onInput. It then writes the form HTML between the session's head and foot templates, followed by
 * a script block that sets up action buttons, handles the opener window, evaluates the form script
 * against the recordset and calls formOnLoad. With an action, it submits the view state through
 * submitInput and writes the string returned by the context wrapper's onInput, with context and
 * name appended.
 */
using System;
using System.Web;

namespace view.mvc
{
    /// <summary>
    /// Read-only session state gives the handler access to the session objects, but changes made to
    /// the session during the request are not saved.
    /// </summary>
    public class formTaskflow : IHttpHandler, System.Web.SessionState.IReadOnlySessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            // Expires of -1 makes the page expire at once. Buffering lets the catch block Clear a
            // partly written form before it writes the error page.
            context.Response.Expires = -1;
            context.Response.Buffer = true;
            String action = context.Request.QueryString["action"];
            // Convert.ToInt32 turns a missing context parameter (null) into 0.
            int contextId = Convert.ToInt32(context.Request.QueryString["context"]);

            if (action==null)
            {
                comvcLib.Icolloa_workflow workflow = (comvcLib.Icolloa_workflow)context.Session["workflow"];
                if (workflow != null)
                {
                    try
                    {
                        // The name parameter is URL-decoded, then HTML-encoded, before it replaces
                        // the [!name] placeholder in the head template.
                        context.Response.Write(((String)context.Session["system.form.head"]).Replace("[!name]", context.Server.HtmlEncode(context.Server.UrlDecode(context.Request.QueryString["name"]))));
                        object recordset, viewBody, shownActions, actionCodes, formScript;

                        // onInput fills these by ref, so each starts as Type.Missing.
                        recordset = System.Type.Missing; viewBody = System.Type.Missing;
                        shownActions = System.Type.Missing; actionCodes = System.Type.Missing; formScript = System.Type.Missing;

                        workflow.onInput(contextId, ref recordset, ref viewBody, ref shownActions, ref actionCodes, ref formScript);

                        ADODB.Recordset rs = (ADODB.Recordset)recordset;

                        // The extra container div is added only for a phone view type, and only
                        // when the view body has neither the hide4phone nor the show4phone marker.
                        if (((comvcLib.Icolloa_catalogue)context.Session["catalogue"]).viewType.IndexOf("viewPhone") >= 0
                            && ((String)viewBody).IndexOf("<!--hide4phone") < 0 && ((String)viewBody).IndexOf("<!--show4phone") < 0)
                            context.Response.Write("<div class=formTaskflowContainer><form class=formTaskflow onsubmit='return false;'>" + viewBody + "</form></div>");
                        else
                            context.Response.Write("<form class=formTaskflow onsubmit='return false;'>" + viewBody + "</form>");
                        // This hidden viewState field is the one that Request.Form reads in the
                        // action mode when the state is posted.
                        context.Response.Write("<form method='post'><input type=hidden id=viewState name=viewState></form>");
                        // When onInput reports no shown actions, only the cancel button is
                        // requested.
                        if (((String)shownActions).Length > 0)
                            context.Response.Write("<script language=javaScript>workflowActionsShow(\"" + shownActions + "\");");
                        else
                            context.Response.Write("<script language=javaScript>workflowActionsShow(\"cancel\");");
                        // The codes are walked from last to first, so buttons are written in
                        // reverse order, and unknown codes are skipped. For example, "5,150" with
                        // empty shownActions writes save with code 151 first, then printForm with
                        // code 5. Code 150 becomes saveDraft only when there are shown actions.
                        String[] actions = ((String)actionCodes).Split(',');
                        for (int i = actions.Length - 1; i >= 0; --i)
                        {
                            if (actions[i] == "5")
                                context.Response.Write("workflowActionShow(translate['printForm'],5,1,1);");
                            else if (actions[i] == "91")
                                context.Response.Write("workflowActionShow(translate['rejectTo'],91,1,1);");
                            else if (actions[i] == "100")
                                context.Response.Write("workflowActionShow(translate['withdraw'],100,1,1);");
                            else if (actions[i] == "120")
                                context.Response.Write("workflowActionShow(translate['forwardTo'],120,1,1);");
                            else if (actions[i] == "150")
                                if (((String)shownActions).Length > 0)
                                    context.Response.Write("workflowActionShow(translate['saveDraft'],150,1,1);");
                                else
                                    context.Response.Write("workflowActionShow(translate['save'],151,1,1);");
                        }
                        // The opener handling and the script evaluation run only when onInput
                        // returned a string for the form script.
                        if (formScript.GetType() == typeof(string))
                        {
                            comvcLib.Icolloa_context_wrapper wrapper = workflow[contextId];

                            if (((String)formScript).IndexOf("opener") >= 0)
                            {
                                // If the context has had more than one input, or the recordset is
                                // not adding a new record, opener is cleared so the form does not
                                // read data from it again.
                                if (wrapper.totalInputs > 1 || rs.EditMode != ADODB.EditModeEnum.adEditAdd)
                                    context.Response.Write("if(opener){try{opener=0;}catch(err){opener=null;}/*prevent to get data from opener again*/}");
                                else
                                {
                                    // For a fresh add, when there is no opener or the opener lacks
                                    // a dbf.subject element, a hidden iframe stands in as opener.
                                    // Its document is written from the client ajax call for
                                    // form.opener.source with the wrapper's full request.
                                    context.Response.Write("if(!opener||!opener.document.getElementById('dbf.subject')){");
                                    context.Response.Write("var _ifmOpener=document.createElement('IFRAME');_ifmOpener.style.display='none';document.documentElement.appendChild(_ifmOpener);");
                                    context.Response.Write("opener=_ifmOpener.contentWindow;_docOpener=opener.document;_docOpener.open();");
                                    context.Response.Write("_docOpener.write(ajax('catalogue1?name=form.opener.source&" + context.Server.UrlEncode(wrapper.fullRequest) + "'));");
                                    context.Response.Write("_docOpener.close();_docOpener=null;}");
                                }
                            }
                            
                            colloaLib.Icolloa_session session = (colloaLib.Icolloa_session)context.Session["colloa"];
                            comvcLib.Icolloa_script script = (comvcLib.Icolloa_script)session["script"];
                            // "<br>" and "&quot;" are turned back into line breaks and quotes,
                            // both in the script before evaluation and in the evaluated result.
                            context.Response.Write(script.evalStringByRs(rs, ((String)formScript).Replace("<br>", "\r\n").Replace("&quot;", "\""), 1, 0, wrapper.fullRequest).Replace("<br>", "\r\n").Replace("&quot;", "\""));
                            wrapper = null;
                            script = null;
                            session = null;
                        }
                        // formOnLoad is called and the script block is closed whether or not a
                        // form script was present.
                        context.Response.Write("formOnLoad();</script>");

                        if (((String)shownActions).Length > 0)
                        {
                            comvcLib.Icolloa_catalogue catalogue = (comvcLib.Icolloa_catalogue)context.Session["catalogue"];
                            // The process view uses the id stored in Application
                            // "taskflow.process" and a query built from eight recordset fields. It
                            // is shown only when there are shown actions.
                            context.Response.Write(catalogue.getView2((int)context.Application["taskflow.process"], "catalogue=0&modello="+rs.Fields["modello"].Value + "&objects=" + rs.Fields["sid"].Value + "&psid="+rs.Fields["psid"].Value + "&stype="+rs.Fields["stype"].Value + "&statusX="+rs.Fields["statusX"].Value + "&procX="+rs.Fields["procX"].Value +"&flowX="+rs.Fields["flowX"].Value+"&flowSid="+rs.Fields["flowSid"].Value, catalogue.viewType, 1024));
                            catalogue = null;
                        }
                        context.Response.Write(context.Session["system.form.foot"]);
                        rs = null;
                    }
                    catch (Exception err)
                    {
                        // Clear drops the buffered partial form so that only the error page is
                        // sent.
                        context.Response.Clear();
                        context.Response.Write(((string)context.Session["system.form.head"]).Replace("[!name]", "Error"));
                        context.Response.Write(((string)context.Application["system.ui.error"]).Replace("[!error]", err.Message));
                        context.Response.Write(context.Session["system.form.foot"]);
                    }
                }
                else
                    Global.colloaLogin(context.Application, context.Session, null, context.Response);
                workflow = null;
            }
            else
            {
                comvcLib.Icolloa_workflow workflow = (comvcLib.Icolloa_workflow)context.Session["workflow"];
                if (workflow != null)
                {
                    try
                    {
                        // A viewState in the query string takes precedence over a posted one. A
                        // posted value is decoded only when the htmlEncoded flag is present:
                        // Global.stringDecode runs first, then newlines and angle brackets are
                        // restored.
                        String viewState = context.Request.QueryString["viewState"];
                        if (viewState == null)
                        {
                            viewState = context.Request.Form["viewState"];
                            if (viewState != null && context.Request.QueryString["htmlEncoded"] != null)
                                viewState = Global.stringDecode(viewState, 1).Replace("%0A", "\n").Replace("&lt;","<").Replace("&gt;",">");
                        }
                        // The action must parse as an integer, or the exception's message is
                        // written. The three trailing arguments are passed as Missing.
                        workflow.submitInput(contextId, Convert.ToInt32(action), context.Request.QueryString["actionName"], viewState, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                        comvcLib.Icolloa_context_wrapper wrapper = workflow[contextId];
                        object recordset, viewBody, shownActions, actionCodes, formScript;

                        recordset = System.Reflection.Missing.Value; viewBody = System.Reflection.Missing.Value;
                        shownActions = System.Reflection.Missing.Value; actionCodes = System.Reflection.Missing.Value; formScript = System.Reflection.Missing.Value;

                        // The response body is the wrapper's onInput result followed by the
                        // context id and the re-encoded name as a query string.
                        context.Response.Write(wrapper.onInput(ref recordset, ref viewBody, ref shownActions, ref actionCodes, ref formScript) + "?context=" + contextId + "&name=" + context.Server.UrlEncode(context.Request.QueryString["name"]));

                        wrapper = null;
                    }
                    catch (Exception err)
                    {
                        // In this mode, errors are returned as bare message text, without the head
                        // and foot templates.
                        context.Response.Write(err.Message);
                    }
                }
                else
                    context.Response.Write("invalid session");
                workflow = null;
            }
        }
        /// <summary>
        /// The class keeps no fields; all request data lives in locals, which is what allows
        /// instances to be reused.
        /// </summary>
        public bool IsReusable { get { return true; } }
    }
}
