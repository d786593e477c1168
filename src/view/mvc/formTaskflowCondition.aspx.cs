/*
 * Serves a workflow condition step as an HTTP handler with two modes, chosen by whether the
 * "action" query value is present. Without it, the handler asks the session workflow for the
 * context's input and event text. It turns that text into a browser-side check() function and
 * writes a page whose script requests this same URL again, with check()'s result as the action.
 * With an action, it may first store a posted comment and replace the event id with 151 when too
 * few other users have signed. It then submits the event and writes back the URL of the next form.
 * Both modes need "workflow" in session.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using ADODB;
using colloaLib;
using comvcLib;
using couserLib;
using codataLib;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace view.mvc
{
    /// <summary>
    /// Implementing IReadOnlySessionState gives the handler session access without taking the
    /// session write lock, so requests from one session are not serialized behind it.
    /// </summary>
    public class formTaskflowCondition : System.Web.IHttpHandler, System.Web.SessionState.IReadOnlySessionState, System.Web.SessionState.IRequiresSessionState
    {
        /// <summary>
        /// Dispatches on the "action" query value: null renders the condition page, anything else
        /// is treated as a numeric event id posted back by that page's script.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            // Expiring immediately keeps browsers from reusing a cached page when the same URL is
            // requested again with "&action=" appended.
            context.Response.Expires = -1;
            // Buffering lets the catch block below call Response.Clear and discard a half-written
            // page before writing the error page.
            context.Response.Buffer = true;

            String sAction = context.Request.QueryString["action"];
            // Convert.ToInt32 turns a missing context into 0; a non-numeric value throws here,
            // outside both try blocks.
            int nContext = Convert.ToInt32(context.Request.QueryString["context"]);

            if (sAction == null)
            {
                Icolloa_workflow workflow = (Icolloa_workflow)context.Session["workflow"];
                if (workflow == null)
                {
                    // Without a workflow in session, control goes to Global.colloaLogin and
                    // nothing else is written.
                    Global.colloaLogin(context.Application, context.Session, null, context.Response);
                    return;
                } try
                {
                    // onInput fills these ref arguments. The code below casts them to the input
                    // recordset, the subject, the event id, the event text and a Boolean option.
                    Object objInput = Type.Missing;
                    Object objSubject = Type.Missing;
                    Object objEventId = Type.Missing;
                    Object objEvent = Type.Missing;
                    Object objOption = Type.Missing;
                    workflow.onInput(nContext, ref objInput, ref objSubject, ref objEventId, ref objEvent, ref objOption); ADODB.Recordset rsInput = (ADODB.Recordset)objInput;
                    String sEvent = (String)objEvent;

                    // The stored event text has HTML-escaped ampersands; restoring "&&" lets the
                    // prefix test and the " && " split in the second format match.
                    sEvent = sEvent.Replace("&amp;&amp;", "&&");
                    // An event starting with "151 && " is gated by a signature count before its
                    // condition runs. After the gate passes, Substring(7) strips that
                    // seven-character prefix.
                    if (sEvent.IndexOf("151 && ") == 0)
                    {
                        // The count gate applies only when the option is false; unboxing throws if
                        // the option is not a Boolean, which lands in the catch below.
                        if ((Boolean)objOption == false)
                        {
                            Icolloa_dbs dbs = ((Icolloa_dbs)context.Session["dbs"]);
                            // Counts messageX rows with the same modelloSid, positive flowSid and
                            // statusX, a different owner than the current user, and contentX
                            // containing the subject in <b> tags. Single quotes are doubled so the
                            // subject stays one SQL literal.
                            int nSigned = ((int)dbs.executeScalar("select count(*) from messageX where flowSid>0 and modelloSid=" + rsInput.Fields["sid"].Value + " and statusX>0 and ownerX<>" + ((Icolloa_user)context.Session["user"]).uid + " and contentX like '%<b>" + Convert.ToString(objSubject).Replace("'", "''") + "</b>%'"));

                            dbs = null;

                            // nUsers is the number of commas in responsor, e.g. "4,9,12," gives 3;
                            // an empty string gives 0.
                            int nUsers = 0; String s = rsInput.Fields["responsor"].Value; for (int l = 0; l < s.Length; l++) { if (s[l] == ',') { nUsers++; } }

                            // With nUsers 3 the threshold is 2, so 0 or 1 signatures shows the
                            // comment form and 2 or more runs the condition; with nUsers 0 or 1
                            // the form never shows.
                            if (nSigned < (nUsers - 1))
                            {
                                rsInput = null;

                                // The session's form head template has its "[!name]" placeholder
                                // replaced with the URL-decoded, HTML-encoded name query value.
                                context.Response.Write(((String)context.Session["system.form.head"]).Replace("[!name]", context.Server.HtmlEncode(context.Server.UrlDecode(context.Request.QueryString["name"]))));

                                context.Response.Write("<form onsubmit='return false;'>:::::: " + objSubject + " ::::::");
                                // The textarea dbf.messageX holds the comment that onActionAfter
                                // later reads.
                                context.Response.Write("<fieldset><legend><script language=javaScript>document.write(translate['inputComments']);</script></legend><textarea id=dbf.messageX class=fieldEditable style='height:120px'></textarea>");
                                // The links cell e.dbf.links is read as raw HTML by onActionAfter.
                                context.Response.Write("<table border=0><tr><td id=dbf.links dbf.source='files'><img class=fieldGetValueBySource onclick=\"fieldGetValueBySource('dbf.links',this);\" src='../images/fieldSource.gif'><div id=e.dbf.links>&nbsp;</div></td></tr></tbody></table></fieldset></form>");
                                context.Response.Write("<form method='post'><input type=hidden id=viewState name=viewState></form><script language=javaScript>");
                                // For a positive action id, builds the viewState value in the
                                // second form. It holds the comment with line breaks as <br>,
                                // escaped, with "+" as %2B, then two separators, then the links
                                // HTML with single quotes as &quot;. Over 2000 characters it
                                // alerts and returns 0.
                                context.Response.Write("\n function onActionAfter(nActionId, sName, bPostForm){if(nActionId>0){document.forms[1].viewState.value=escape(document.getElementById('dbf.messageX').value.replace(/\\r\\n/g,'<br>').replace(/\\n/g,'<br>')).replace(/\\+/g,'%2B')+escape('<!---seperator--><!---seperator-->')+escape(document.getElementById('e.dbf.links').innerHTML.replace(/'/g,'&quot;')); if(document.forms[1].viewState.value.length>2000) { alert('buffer overflowed then 2000 characters'); return 0; }} return 1; }");
                                // Shows an "ok" action and a cancel action with id -1.
                                context.Response.Write("\n workflowActionsShow('ok');workflowActionShow(translate['cancel'],-1,0);formOnLoad();</script>");
                                context.Response.Write(context.Session["system.form.foot"]);

                                workflow = null;

                                return;
                            }
                        } sEvent = sEvent.Substring(7);
                    }
                    context.Response.Write(((String)context.Session["system.form.head"]).Replace("[!name]", context.Server.HtmlEncode(context.Server.UrlDecode(context.Request.QueryString["name"]))));
                    // The script object comes from the "colloa" session object's "script" entry
                    // and is used only to evaluate the event text.
                    Icolloa_script script = ((Icolloa_script)((Icolloa_session)context.Session["colloa"])["script"]);

                    String sScript = "";

                    // The event text is passed through evalStringByRs with the input recordset;
                    // both condition formats below parse the result.
                    sEvent = script.evalStringByRs(rsInput, sEvent, 1, 0, null);

                    string sSplit = "<!--!-->"; int nSplit = sEvent.IndexOf(sSplit);

                    if (nSplit >= 0)
                    {
                        // The condition section is split on " <!--> "; the last piece is a role
                        // list and every earlier piece is one expression.
                        sScript = sEvent.Substring(0, nSplit); string[] expressions = System.Text.RegularExpressions.Regex.Split(sScript, " <!--> "); sScript = "";

                        for (int expressionIndex = 0; expressionIndex < (expressions.Length - 1); expressionIndex++) { string[] sExpression = expressions[expressionIndex].Split(' ');

                            // Only six-token expressions are used: opener, field, operator, value
                            // with &nbsp; for spaces, closer, joiner. "( amount > 100 ) &&"
                            // becomes "($(&quot;amount&quot;).number()>100)&&".
                            if (sExpression.Length == 6)
                            {
                                // For user.level the current jobLevel is written into the script
                                // as a literal, e.g. jobLevel 3 with ">= 2" gives "(3>=2)&&", so
                                // the browser does the comparison.
                                if (sExpression[1] == "user.level") { Icolloa_user user = (Icolloa_user)context.Session["user"];

                                    sScript += sExpression[0] + (user["jobLevel"] + sExpression[2] + sExpression[3].Replace("&nbsp;", " ") + sExpression[4]) + sExpression[5];

                                    user = null;
                                }
                                else if (sExpression[2] == "==") { sScript += sExpression[0] + "$(&quot;" + sExpression[1] + "&quot;).value()==&quot;" + sExpression[3].Replace("&nbsp;", " ") + "&quot;" + sExpression[4] + sExpression[5]; }
                                else { sScript += sExpression[0] + "$(&quot;" + sExpression[1] + "&quot;).number()" + sExpression[2] + sExpression[3].Replace("&nbsp;", " ") + sExpression[4] + sExpression[5]; }
                            }
                        } String roles = expressions[expressions.Length - 1];

                        // A role list appends a true or false literal after the last joiner, and a
                        // leading "!" inverts it. With no roles, the last two characters (the
                        // trailing joiner) are removed instead.
                        if (roles.Length > 0)
                        {
                            if (roles.Substring(roles.Length - 1, 1) != ",") { roles += ","; }

                            Icolloa_user user = (Icolloa_user)context.Session["user"];

                            if (roles.Substring(0, 1) == "!") { if (user.isRoleOf(roles.Substring(1)) > 0) { sScript += "false"; } else { sScript += "true"; } }
                            else { if (user.isRoleOf(roles) > 0) { sScript += "true"; } else { sScript += "false"; } } user = null;
                        }
                        else if (sScript.Length > 2) { sScript = sScript.Remove(sScript.Length - 2); }
                        // The joined expression becomes a guard that makes check() return 0 when
                        // it is false.
                        if (sScript.Length > 0) { sScript = "if(!( " + sScript + " )) return 0;"; }

                        // Hidden error panel showing the subject and the event source; the client
                        // catch block fills _oErrorMessage and makes it visible.
                        context.Response.Write("<div id=_oTaskflowConditon style='display:none'><img src=../images/stop.gif> [ " + objSubject + " ] <span id=_oErrorMessage></span><br><br><fieldset><legend>Source Code</legend><pre>" + sEvent.Replace(sSplit, "<BR><BR>").Replace("<!-->", "") + "</pre></fieldset><br><script language=javaScript>workflowActionsShow('cancelByOK');</script></div>");
                        // From here sEvent holds only the body after the separator.
                        context.Response.Write("<div style='display:none'>" + objEventId + "</div><script language=javaScript>"); sEvent = sEvent.Substring(nSplit + sSplit.Length);

                        // The function source is built as a string, turned back into code by
                        // converting <BR> to CRLF and &quot; to quotes, and evaluated. check()'s
                        // return value (1 unless the guard or body returns otherwise) is sent as
                        // the action. The ajax result is then passed to location.replace.
                        context.Response.Write("try{var sEval=(\"function check(){\\r\\n" + sScript + "\\r\\n" + sEvent.Replace("\"", "\\\"") + ";\\r\\nreturn 1;} location.replace(ajax(location.href+'&action='+check()));\").replace(new RegExp('<BR>','g'), '\\r\\n').replace(new RegExp('&quot;','g'), '\"'); eval(sEval);}");
                        // Any script error, including one thrown while evaluating the generated
                        // source, shows the hidden panel with the message.
                        context.Response.Write("catch(e){document.getElementById('_oErrorMessage').innerHTML=(typeof(e)=='object'?e.message:e); document.getElementById('_oTaskflowConditon').style.display='block'; formOnLoad();}");
                        context.Response.Write("</script><br>");
                    }
                    else
                    {
                        // Second format: the condition section is split on " && " and the last
                        // piece is again a role list.
                        sSplit = "<br>/*//*/<br>"; nSplit = sEvent.IndexOf(sSplit);

                        if (nSplit >= 0)
                        {
                            sScript = sEvent.Substring(0, nSplit); string[] expressions = System.Text.RegularExpressions.Regex.Split(sScript, " && "); sScript = "";

                            for (int expressionIndex = 0; expressionIndex < (expressions.Length - 1); expressionIndex++) { string[] sExpression = expressions[expressionIndex].Split(' ');

                                // Expressions need at least field, operator and value. For "==",
                                // tokens from index 2 onward are rejoined with spaces so values
                                // may contain spaces.
                                if (sExpression.Length >= 3)
                                {
                                    // user.level is compared on the server: a failing comparison
                                    // adds an unconditional "return 0;", a passing one or an
                                    // unknown operator adds nothing. jobLevel 2 against ">= 3"
                                    // fails. A non-numeric level throws into the catch below.
                                    if (sExpression[0] == "user.level") { Icolloa_user user = (Icolloa_user)context.Session["user"];
                                        int nUserLevel = user["jobLevel"];
                                        int nRequireLevel = Convert.ToInt32(sExpression[2]);

                                        if (sExpression[1] == ">" && nUserLevel <= nRequireLevel) { sScript += "return 0;\n"; }
                                        else if (sExpression[1] == ">=" && nUserLevel < nRequireLevel) { sScript += "return 0;\n"; }
                                        else if (sExpression[1] == "==" && nUserLevel != nRequireLevel) { sScript += "return 0;\n"; }
                                        else if (sExpression[1] == "<=" && nUserLevel > nRequireLevel) { sScript += "return 0;\n"; }
                                        else if (sExpression[1] == "<" && nUserLevel >= nRequireLevel) { sScript += "return 0;\n"; }
                                        user = null;
                                    }
                                    else if (sExpression[1] == "==") { sScript += "if($(\"" + sExpression[0] + "\").value()==\"" + sExpression[2]; for (int l = 3; l < sExpression.Length; l++) { sScript += " " + sExpression[l]; } sScript += "\"){} else{return 0;}\n"; }
                                    else { sScript += "if($(\"" + sExpression[0] + "\").number()" + sExpression[1] + sExpression[2] + "){} else{return 0;}\n"; }
                                }
                            } String roles = expressions[expressions.Length - 1];

                            if (roles.Length > 0)
                            {
                                if (roles.Substring(roles.Length - 1, 1) != ",") { roles += ","; }

                                Icolloa_user user = (Icolloa_user)context.Session["user"];

                                // Roles here have no "!" form: not holding any listed role makes
                                // check() return 0.
                                if (user.isRoleOf(roles) < 1) { sScript += "return 0;\n"; }

                                user = null;
                            }
                            // If neither separator is found, the whole event text is the body and
                            // sScript stays empty.
                            sEvent = sEvent.Substring(nSplit + sSplit.Length);
                        }
                        context.Response.Write("<div id=_oTaskflowConditon style='display:none'><img src=../images/stop.gif> [ " + objSubject + " ] <span id=_oErrorMessage></span><fieldset><legend>source code</legend><code>" + sEvent + "</code></fieldset><br><script language=javaScript>workflowActionsShow('cancelByOK');</script></div>");
                        context.Response.Write("<div style='display:none'>" + objEventId + "</div><script language=javaScript>");

                        // Here check() is declared directly rather than evaluated from a string;
                        // <br> and &quot; are converted in the body only.
                        context.Response.Write("try{function check(){" + sScript + sEvent.Replace("<br>", "\r\n").Replace("&quot;", "\"") + ";\r\nreturn 1;} location.replace(ajax(location.href+'&action='+check()));}");
                        context.Response.Write("catch(e){document.getElementById('_oErrorMessage').innerHTML=(typeof(e)=='object'?e.message:e); document.getElementById('_oTaskflowConditon').style.display='block'; formOnLoad();}");
                        context.Response.Write("</script><br>");
                    }
                    context.Response.Write(context.Session["system.form.foot"]);

                    script = null; rsInput = null;
                }
                catch (Exception e)
                {
                    // Clearing drops whatever part of the page was already buffered, so the error
                    // page replaces it.
                    context.Response.Clear();

                    context.Response.Write(((String)context.Session["system.form.head"]).Replace("[!name]", "Error"));
                    context.Response.Write(((String)context.Application["system.ui.error"]).Replace("[!error]", e.Message));
                    context.Response.Write(context.Session["system.form.foot"]);
                }
                workflow = null;
            }
            else
            {
                // This branch answers the ajax call, so it writes plain text only.
                Icolloa_workflow workflow = (Icolloa_workflow)context.Session["workflow"];
                if (workflow == null)
                {
                    context.Response.Write("invalid session");
                    return;
                } try
                {
                    Object objInput;
                    Object objSubject;
                    Object objEventId;
                    Object objEvent;
                    Object objOption;

                    // The action value is the event id; a non-numeric value throws and its message
                    // becomes the response.
                    int nEventId = Convert.ToInt32(sAction);
                    String sViewState = context.Request.QueryString["viewState"];

                    // A viewState value means the comment form was submitted, so the signature
                    // gate is rechecked.
                    if (sViewState != null) {
                        objInput = Type.Missing;
                        objSubject = Type.Missing;
                        objEventId = System.Reflection.Missing.Value;
                        objEvent = System.Reflection.Missing.Value;
                        objOption = System.Reflection.Missing.Value;
                        workflow.onInput(nContext, ref objInput, ref objSubject, ref objEventId, ref objEvent, ref objOption);

                        ADODB.Recordset rsInput = (ADODB.Recordset)objInput;

                        // The posted viewState is copied into the messageX field of the recordset
                        // returned by onInput.
                        rsInput.Fields["messageX"].Value = sViewState;

                        String sResponsor = rsInput.Fields["responsor"].Value; int nUsers = 0; for (int l = 0; l < sResponsor.Length; l++) { if (sResponsor[l] == ',') { nUsers++; } }
                        Icolloa_dbs dbs = ((Icolloa_dbs)context.Session["dbs"]);
                            int nSigned = ((int)dbs.executeScalar("select count(*) from messageX where flowSid>0 and modelloSid=" + rsInput.Fields["sid"].Value + " and statusX>0 and ownerX<>" + ((Icolloa_user)context.Session["user"]).uid + " and contentX like '%<b>" + Convert.ToString(objSubject).Replace("'", "''") + "</b>%'"));
                        dbs = null; rsInput = null;

                        // The same count as the render branch decides the event: with 3 responsors
                        // and 1 other signature, event id 151 replaces the requested one.
                        if (nSigned < (nUsers - 1)) { nEventId = 151; }
                    }
                    // submitInput receives the context and the chosen event id; the wrapper for
                    // the same context then supplies the next form.
                    workflow.submitInput(nContext, nEventId, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value); Icolloa_context_wrapper wrapper = workflow[nContext];
                    objInput = System.Reflection.Missing.Value;
                    objSubject = System.Reflection.Missing.Value;
                    objEventId = System.Reflection.Missing.Value;
                    objEvent = System.Reflection.Missing.Value;
                    objOption = System.Reflection.Missing.Value;
                    // The wrapper's onInput result, followed by the context and the URL-encoded
                    // name, is the text the page script passes to location.replace.
                    context.Response.Write(wrapper.onInput(ref objInput, ref objSubject, ref objEventId, ref objEvent, ref objOption) + "?context=" + nContext + "&name=" + context.Server.UrlEncode(context.Request.QueryString["name"])); wrapper = null;
                }
                catch (Exception e) { context.Response.Write(e.Message); }
                workflow = null;
            }
        }
        /// <summary>
        /// Returning true lets ASP.NET reuse one instance across requests; the handler keeps all
        /// its state in locals and the session.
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
