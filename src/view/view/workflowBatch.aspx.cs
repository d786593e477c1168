/*
 * Runs one workflow within a single request: it starts an engine for the sid, reads its first
 * input state, may submit an action from the query string or the posted form, and then renders the
 * state the engine reaches. Without a session workflow, the sid must be in the application's batch
 * right list, the application-wide workflow object is used, and client details are put before the
 * query string. A workflowstop state writes the returned recordset, while workflowform and
 * formtaskflow write an HTML page with action scripts. The engine is stopped on the normal path,
 * and on an exception if start had returned an ID.
 */
using System;
using colloaLib;
using comvcLib;

namespace view.view
{
    public partial class workflowBatch : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Expires = -1;
            Response.Buffer = true;

            string queryString = null;
            Icolloa_workflow colloa_workflow = (Icolloa_workflow)Session["workflow"];
            if (colloa_workflow == null)
            {
                // The sid must appear between commas in the list; for example, sid=7 passes for
                // ",3,7,".
                if (((string)Application["system.workflowBatch.rightX"]).IndexOf("," + Request.QueryString["sid"] + ",") < 0)
                {
                    Response.Write("error# no right for system.workflowBatch");
                    return;
                }
                Icolloa_session colloa = (Icolloa_session)Application["colloaSession"];
                colloa_workflow = (Icolloa_workflow)colloa["workflow"];
                colloa = null;
                string userAgent = System.Web.HttpContext.Current.Request.UserAgent;
                // With no user agent, no client.* values are added to the query string.
                if (userAgent == null)
                    queryString = Request.QueryString.ToString();
                else
                {
                    // client.mobile is true for devices ASP.NET detects as mobile, or for any
                    // agent containing neither "Windows NT" nor "Macintosh".
                    queryString = "client.mobile=" + (Request.Browser.IsMobileDevice
                        || (!userAgent.Contains("Windows NT") && !userAgent.Contains("Macintosh")));
                    queryString += "&client.phone=" + (userAgent.Contains("Android") || userAgent.Contains("iPhone")
                            || userAgent.Contains("Windows Phone") || userAgent.Contains("MQQBrowser"));
                    // The userAgent variable is reused to hold the client address, which prefers
                    // the forwarded-for header over the remote address.
                    userAgent = Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
                    if (userAgent == null)
                        userAgent = Request.ServerVariables["REMOTE_ADDR"];
                    queryString += "&client.host=" + userAgent;
                    // The client values come before the original query string.
                    queryString += "&" + Request.QueryString.ToString();
                }
            }
            else
                queryString = Request.QueryString.ToString();

            // engineID stays 0 until start returns, which the catch block uses to decide whether
            // to stop an engine.
            int engineID = 0;
            try
            {
                string action = Request.QueryString["action"];
                // The posted viewState goes to start only when action is "10"; otherwise an empty
                // string is passed.
                engineID = colloa_workflow.start(Convert.ToInt32(Request.QueryString["sid"]), queryString
                    , action == "10" ? Request.Form["viewState"] : "");
                string nextAction;
                // Type.Missing marks each out value as unset, so the code below can tell which
                // ones onInput filled in.
                object rs = Type.Missing;
                object formSubmit = Type.Missing;
                object nextActionKey = Type.Missing;
                object nextActionName = Type.Missing;
                object formScript = Type.Missing;
                // The state name is lowercased, so the comparisons below ignore case.
                nextAction = colloa_workflow.onInput(engineID, ref rs, ref formSubmit, ref nextActionKey
                    , ref nextActionName, ref formScript).ToLower();

                // A query-string action is submitted only when the first state is not a stop
                // state; onInput then runs again, so the page renders the state reached after the
                // submission.
                if (nextAction.IndexOf("workflowstop") < 0 && action != null)
                {
                    //submit from URL
                    string viewState = Request.QueryString["viewState"];
                    // A viewState in the query string takes precedence over a posted one.
                    if (viewState != null)
                        colloa_workflow.submitInput(engineID, Convert.ToInt32(action)
                            , Request.QueryString["actionName"], viewState
                            , Type.Missing, Type.Missing, Type.Missing);
                    else
                    {
                        //submit from HTML form
                        viewState = Request.Form["viewState"];
                        // The htmlEncoded flag sends the posted value through Global.stringDecode
                        // mode 1, then turns %0A, &lt; and &gt; back into a newline and angle
                        // brackets.
                        if (viewState != null && Request.QueryString["htmlEncoded"] != null)
                            viewState = Global.stringDecode(viewState, 1).Replace("%0A", "\n")
                                .Replace("&lt;", "<").Replace("&gt;", ">");
                        colloa_workflow.submitInput(engineID, Convert.ToInt32(action)
                            , Request.QueryString["actionName"], viewState
                            , Type.Missing, Type.Missing, Type.Missing);
                    }
                    nextAction = colloa_workflow.onInput(engineID, ref rs, ref formSubmit, ref nextActionKey
                        , ref nextActionName, ref formScript).ToLower();
                }

                // Here the stop state must start the name, while the check above only looked for
                // it anywhere, so a name like "xworkflowstop" skips submission and falls through
                // to the error branch.
                if (nextAction.IndexOf("workflowstop") == 0)
                {
                    if (rs != Type.Missing)
                        Response.Write(rs);
                }
                else if (nextAction == "workflowform")
                {
                    // Login is attempted without a response object before the session form head is
                    // read.
                    Global.colloaLogin(Application, Session, Request, null);
                    Response.Write(((string)Session["system.form.head"]).Replace("[!name]", Server.HtmlEncode(Request.QueryString["name"])));
                    if (formSubmit.GetType() == typeof(string))
                    {
                        // The form content sits in a form that never submits; a separate post form
                        // carries only the hidden viewState field.
                        Response.Write("<form onsubmit='return false;'>");
                        Response.Write(formSubmit);
                        Response.Write("</form>");
                        Response.Write("<form method='post'><input type=hidden id=viewState name=viewState></form>");
                    }
                    if (formScript.GetType() == typeof(string))
                        Response.Write(formScript);
                    // This writes workflowActionsShow("key") or, when a name exists,
                    // workflowActionsShow("key","name") with the name JavaScript-encoded.
                    Response.Write("<script language=javaScript>workflowActionsShow(\"");
                    if (nextActionKey.GetType() == typeof(string))
                        Response.Write(nextActionKey);
                    if (nextActionName.GetType() == typeof(string))
                    {
                        Response.Write("\",\"");
                        Response.Write(System.Web.HttpUtility.JavaScriptStringEncode((string)nextActionName));
                    }
                    Response.Write("\");formOnLoad();</script>");
                    Response.Write(Session["system.form.foot"]);
                }
                else if (nextAction == "formtaskflow")
                {
                    Global.colloaLogin(Application, Session, Request, null);
                    Response.Write(((string)Session["system.form.head"]).Replace("[!name]", Server.HtmlEncode(Request.QueryString["name"])));
                    Response.Write("<div class=formTaskflowContainer>");
                    Response.Write("<form class=formTaskflow onsubmit='return false;'>");
                    Response.Write(formSubmit);
                    Response.Write("</form></div>");
                    Response.Write("<form method='post'><input type=hidden id=viewState name=viewState></form>");

                    Response.Write("<script language=javaScript>workflowActionsShow(\"" + nextActionKey + "\");");
                    // nextActionName holds comma-separated action codes, read from last to first;
                    // codes 5, 91, 100, 120 and 150 each add a translated action, and other codes
                    // are ignored.
                    string[] actions = ((string)nextActionName).Split(',');
                    for (int i = actions.Length - 1; i >= 0; i--)
                    {
                        if (actions[i] == "5")
                            Response.Write("workflowActionShow(translate['printForm'],5,1,1);");
                        else if (actions[i] == "91")
                            Response.Write("workflowActionShow(translate['rejectTo'],91,1,1);");
                        else if (actions[i] == "100")
                            Response.Write("workflowActionShow(translate['withdraw'],100,1,1);");
                        else if (actions[i] == "120")
                            Response.Write("workflowActionShow(translate['forwardTo'],120,1,1);");
                        else if (actions[i] == "150")
                            Response.Write("workflowActionShow(translate['saveDraft'],150,1,1);");
                    }
                    if (formScript.GetType() == typeof(string))
                    {
                        Icolloa_context_wrapper context = colloa_workflow[engineID];
                        if(((string)formScript).IndexOf("opener")>=0)
                        {
                            // After more than one input, or when the recordset is not in add mode,
                            // opener is cleared so the form does not take data from it again.
                            if (context.totalInputs > 1 || ((ADODB.Recordset)rs).EditMode!=ADODB.EditModeEnum.adEditAdd)
                                Response.Write("if(opener){try{opener=0;}catch(err){opener=null;}/*prevent to get data from opener again*/}");
                            else
                            {
                                // For a first add with no opener that has a dbf.subject element, a
                                // hidden iframe becomes the opener, filled with the result of an
                                // ajax call to catalogue1.aspx that carries the URL-encoded full
                                // request.
                                Response.Write("if(!opener||!opener.document.getElementById('dbf.subject')){");
                                Response.Write("var _ifmOpener=document.createElement('IFRAME');_ifmOpener.style.display='none';document.documentElement.appendChild(_ifmOpener);");
                                Response.Write("opener=_ifmOpener.contentWindow;_docOpener=opener.document;_docOpener.open();");
                                Response.Write("_docOpener.write(ajax('catalogue1.aspx?name=form.opener.source&"
                                    + Server.UrlEncode(context.fullRequest) + "'));");
                                Response.Write("_docOpener.close();_docOpener=null;}");
                            }
                        }

                        // The session colloa object is preferred, with the application-wide one as
                        // a fallback for batch requests that have no session.
                        Icolloa_session colloa = (Icolloa_session)Session["colloa"];
                        if (colloa == null)
                            colloa = (Icolloa_session)Application["colloaSession"];
                        Icolloa_script scriptResult = (Icolloa_script)colloa["script"];
                        // The form script is evaluated against the recordset, then <br> becomes
                        // CRLF and &quot; becomes a double quote, so it runs as JavaScript inside
                        // the open script tag.
                        Response.Write(scriptResult.evalStringByRs((ADODB.Recordset)rs, (string)formScript, 1, 0, context.fullRequest)
                            .Replace("<br>", "\r\n").Replace("&quot;", "\""));
                        context = null;
                        scriptResult = null;
                        colloa = null;
                    }

                    Response.Write("formOnLoad();</script>");
                    Response.Write(Session["system.form.foot"]);
                }
                else
                    Response.Write("error# workflow stopped at " + nextAction + " instead of workflowstop");

                colloa_workflow.stop(engineID);
                engineID = 0;
            }
            catch (Exception ex)
            {
                // Only an engine whose ID start returned is stopped here; a failure before start
                // leaves engineID at 0.
                if (engineID > 0)
                    colloa_workflow.stop(engineID);
                Response.Write("error# " + ex.Message);
            }
            colloa_workflow = null;
        }
    }
}
