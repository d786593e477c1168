/*
 * Runs a workflow condition step in two rounds, both using the session workflow and the numeric
 * context from the query string. On a first visit (no action parameter), onInput supplies the
 * condition record, the event text, hidden markup, the condition code and a flag. The page then
 * either writes a comments form or writes script that builds a JavaScript check() function from
 * the code, runs it, and calls back to the same URL with its result as action. On that callback,
 * the action is passed to submitInput and the next page's URL is written back as plain text.
 * Session entries "workflow", "dbs", "user", "colloa" and the form head and foot strings must
 * already be set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using comvcLib;
using System.Text.RegularExpressions;
using colloaLib;
using couserLib;
using codataLib;

namespace view.view
{
    public partial class formTaskflowCondition : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // An expiry of -1 makes the browser refetch the page on each visit. Buffering lets the
            // catch block's Response.Clear throw away output that was already written.
            this.Response.Expires = -1;
            this.Response.Buffer = true;
            string action = Request.QueryString["action"];
            // Convert.ToInt32 turns a missing context (null) into 0.
            int context = Convert.ToInt32(Request.QueryString["context"]);

            if (action == null)
            {
                comvcLib.Icolloa_workflow workflow = (comvcLib.Icolloa_workflow)Session["workflow"];
                // With no workflow in the session the user is sent through colloaLogin and nothing
                // else is written.
                if (workflow == null) { Global.colloaLogin(Application, Session, null, Response); return; }

                try
                {
                    object m_business = System.Type.Missing;
                    object m_event = System.Type.Missing;
                    object m_object = System.Type.Missing;
                    object m_code = System.Type.Missing;
                    object m_rule = System.Type.Missing;
                    workflow.onInput(context, ref m_business, ref m_event, ref m_object, ref m_code, ref m_rule);
                    ADODB.Recordset conditionRs = (ADODB.Recordset)m_business;
                    String operation = (String)m_code;
                    // The code arrives with && encoded as &amp;&amp;; decoding it first lets the
                    // prefix test below and the " && " split further down match.
                    operation = operation.Replace("&amp;&amp;", "&&");
                    if (operation.IndexOf("151 && ") == 0)
                    {
                        if (!((Boolean)m_rule))
                        {
                            codataLib.Icolloa_dbs dbs = (codataLib.Icolloa_dbs)Session["dbs"];
                            // Counts other owners' messages for this record's sid that have
                            // flowSid and statusX above 0 and contain the event text in <b> tags.
                            // Single quotes in the event text are doubled to fit the SQL literal.
                            int alreadyStarted = (int)dbs.executeScalar("select count(*) from messageX where flowSid>0 and modelloSid=" + conditionRs.Fields["sid"].Value + " and statusX>0 and ownerX<>" + ((couserLib.Icolloa_user)Session["user"]).uid + " and contentX like '%<b>" + Convert.ToString(m_event).Replace("'", "''") + "</b>%'");
                            dbs = null;

                            int alreadyUsingN = 0;
                            String responsor = conditionRs.Fields["responsor"].Value;
                            // Counts the commas in responsor. For "a,b,c," the count is 3, so the
                            // test below holds while alreadyStarted is 0 or 1.
                            for (int i = 0; i < responsor.Length; i++) { if (responsor[i] == ',') { alreadyUsingN++; } }
                            // While fewer other messages exist than the comma count minus one, a
                            // comments form is shown instead of the condition, and the request
                            // ends here.
                            if (alreadyStarted < alreadyUsingN - 1)
                            {
                                conditionRs = null;
                                // The [!name] placeholder in the head template becomes the
                                // URL-decoded, HTML-encoded name parameter.
                                this.Response.Write(((string)Session["system.form.head"]).Replace("[!name]", Server.HtmlEncode(Server.UrlDecode(Request.QueryString["name"]))));
                                this.Response.Write("<form onsubmit='return false;'>:::::: " + m_event + " ::::::");
                                this.Response.Write("<fieldset><legend><script language=javaScript>document.write(translate['inputComments']);</script></legend><textarea id=dbf.messageX class=fieldEditable style='height:120px'></textarea>");
                                this.Response.Write("<table border=0><tr><td id=dbf.links dbf.source='files'><img class=fieldGetValueBySource onclick=\"fieldGetValueBySource('dbf.links',this);\" src='../images/fieldSource.gif'><div id=e.dbf.links>&nbsp;</div></td></tr></tbody></table></fieldset></form>");
                                this.Response.Write("<form method='post'><input type=hidden id=viewState name=viewState></form><script language=javaScript>");
                                // onActionAfter joins the comment text (newlines turned into <br>)
                                // and the links markup with two separator markers, escapes them
                                // into viewState, and returns 0 to block the action if the result
                                // is longer than 2000 characters.
                                this.Response.Write("\n function onActionAfter(nActionId, sName, bPostForm){if(nActionId>0){document.forms[1].viewState.value=escape(document.getElementById('dbf.messageX').value.replace(/\\r\\n/g,'<br>').replace(/\\n/g,'<br>')).replace(/\\+/g,'%2B')+escape('<!---seperator--><!---seperator-->')+escape(document.getElementById('e.dbf.links').innerHTML.replace(/'/g,'&quot;')); if(document.forms[1].viewState.value.length>2000) { alert('buffer overflowed then 2000 characters'); return 0; }} return 1; }");
                                this.Response.Write("\n workflowActionsShow('ok');workflowActionShow(translate['cancel'],-1,0);formOnLoad();</script>");
                                this.Response.Write(Session["system.form.foot"]);
                                workflow = null;
                                return;
                            }
                        }
                        operation = operation.Substring(7);
                    }
                    // Reached when the flag is true, the count threshold is met, or the code has
                    // no prefix.
                    this.Response.Write(((string)Session["system.form.head"]).Replace("[!name]", Server.HtmlEncode(Server.UrlDecode(Request.QueryString["name"]))));

                    colloaLib.Icolloa_session colloa = (colloaLib.Icolloa_session)Session["colloa"];
                    comvcLib.Icolloa_script script = (comvcLib.Icolloa_script)colloa["script"];
                    string levelExpression = "";
                    // The script engine evaluates the code against the condition record. The
                    // resulting string is what gets split and parsed below.
                    operation = script.evalStringByRs(conditionRs, operation, 1, 0, null);
                    string seperator = "<!--!-->";
                    int startSeperator = operation.IndexOf(seperator);
                    if (startSeperator >= 0)
                    {
                        levelExpression = operation.Substring(0, startSeperator);
                        // Pieces are split on " <!--> ". The last piece is the role list, not a
                        // condition, so the loop stops one short of the end.
                        String[] conditions = Regex.Split(levelExpression, " <!--> ");
                        levelExpression = "";
                        for (int i = 0; i < conditions.Length - 1; i++)
                        {
                            String condition = conditions[i];
                            String[] expression = condition.Split(new char[] { ' ' });
                            // Only six-token conditions are used. Tokens 0, 4 and 5 are copied
                            // around the comparison as they are, and &nbsp; in token 3 becomes a
                            // space. For example, "( amount > 100 ) &&" becomes
                            // "($(&quot;amount&quot;).number()>100)&&".
                            if (expression.Length == 6)
                            {
                                if (expression[1] == "user.level")
                                {
                                    couserLib.Icolloa_user user = (couserLib.Icolloa_user)Session["user"];
                                    // user.level is replaced by the user's jobLevel, so the
                                    // browser compares against a fixed number.
                                    levelExpression += expression[0] + user["jobLevel"] + expression[2] + expression[3].Replace("&nbsp;", " ") + expression[4] + expression[5];
                                    user = null;
                                }
                                else if (expression[2] == "==")
                                {
                                    levelExpression += (expression[0] + "$(&quot;" + expression[1] + "&quot;).value()==&quot;" + expression[3].Replace("&nbsp;", " ") + "&quot;" + expression[4] + expression[5]);
                                }
                                else
                                {
                                    levelExpression += (expression[0] + "$(&quot;" + expression[1] + "&quot;).number()" + expression[2] + expression[3].Replace("&nbsp;", " ") + expression[4] + expression[5]);
                                }
                            }
                        }
                        // The role list gets a trailing comma before isRoleOf is called. A leading
                        // "!" inverts the result: a user in any of the listed roles gets false.
                        String responsorEntryLimits = conditions[conditions.Length - 1];
                        if (responsorEntryLimits.Length > 0)
                        {
                            if (responsorEntryLimits.Substring(responsorEntryLimits.Length - 1, 1) != ",") { responsorEntryLimits += ","; }
                            couserLib.Icolloa_user user = (couserLib.Icolloa_user)Session["user"];
                            if (responsorEntryLimits.Substring(0, 1) == "!")
                            {
                                if (user.isRoleOf(responsorEntryLimits.Substring(1)) > 0)
                                {
                                    levelExpression += "false";
                                }
                                else
                                {
                                    levelExpression += "true";
                                }
                            }
                            else if (user.isRoleOf(responsorEntryLimits) > 0)
                            {
                                levelExpression += "true";
                            }
                            else
                            {
                                levelExpression += "false";
                            }
                            user = null;
                        }
                        else if (levelExpression.Length > 2) { levelExpression = levelExpression.Remove(levelExpression.Length - 2); }
                        // Wrapping the expression makes check() return 0 as soon as the combined
                        // condition is false. An empty expression adds no test.
                        if (levelExpression.Length > 0) { levelExpression = "if(!( " + levelExpression + " )) return 0;"; }
                        // This error panel stays hidden unless the generated script throws. It
                        // then shows the message and the evaluated code, with separators shown as
                        // blank lines.
                        this.Response.Write("<div id=_oTaskflowConditon style='display:none'><img src=../images/stop.gif> [ " + m_event + " ] <span id=_oErrorMessage></span><br><br><fieldset><legend>Source Code</legend><pre>" + operation.Replace(seperator, "<BR><BR>").Replace("<!-->", "") + "</pre></fieldset><br><script language=javaScript>workflowActionsShow('cancelByOK');</script></div>");
                        this.Response.Write("<div style='display:none'>" + m_object + "</div><script language=javaScript>");
                        operation = operation.Substring(startSeperator + seperator.Length);
                        // check() is built as a quoted string and eval'd, with <BR> turned back
                        // into line breaks and &quot; into quotes. It returns 1 unless a test or
                        // the body returns earlier. Its result is sent back as action, and the URL
                        // the server replies with is loaded by location.replace.
                        Response.Write("try{var sEval=(\"function check(){\\r\\n" + levelExpression + "\\r\\n" + operation.Replace("\"", "\\\"") + ";\\r\\nreturn 1;} location.replace(ajax(location.href+'&action='+check()));\").replace(new RegExp('<BR>','g'), '\\r\\n').replace(new RegExp('&quot;','g'), '\"'); eval(sEval);}");
                        Response.Write("catch(e){document.getElementById('_oErrorMessage').innerHTML=(typeof(e)=='object'?e.message:e); document.getElementById('_oTaskflowConditon').style.display='block'; formOnLoad();}");
                        Response.Write("</script><br>");
                    }
                    else
                    {
                        // The second layout. Here user.level and role tests are settled on the
                        // server.
                        seperator = "<br>/*//*/<br>";
                        startSeperator = operation.IndexOf(seperator);
                        if (startSeperator >= 0)
                        {
                            levelExpression = operation.Substring(0, startSeperator);

                            // Conditions are split on " && ". As before, the last piece is the
                            // role list.
                            String[] conditions = Regex.Split(levelExpression, " && ");
                            levelExpression = "";
                            for (int i = 0; i < conditions.Length - 1; i++)
                            {
                                String condition = conditions[i];
                                String[] expression = condition.Split(new char[] { ' ' });
                                // Tokens are field, operator and value. For ==, tokens 3 and later
                                // are joined back on, so compared values may contain spaces.
                                if (expression.Length >= 3)
                                {
                                    if (expression[0] == "user.level")
                                    {
                                        couserLib.Icolloa_user user = (couserLib.Icolloa_user)Session["user"];
                                        int userLevel = user["jobLevel"];
                                        int jobLevel = Convert.ToInt32(expression[2]);
                                        // A failed level test adds an unconditional return 0, and
                                        // a passed one adds nothing. For "user.level >= 5" with
                                        // jobLevel 3, 3 < 5 adds "return 0;". An unknown operator
                                        // also adds nothing.
                                        if (expression[1] == ">" && userLevel <= jobLevel) { levelExpression += "return 0;\n"; }
                                        else if (expression[1] == ">=" && userLevel < jobLevel) { levelExpression += "return 0;\n"; }
                                        else if (expression[1] == "==" && userLevel != jobLevel) { levelExpression += "return 0;\n"; }
                                        else if (expression[1] == "<=" && userLevel > jobLevel) { levelExpression += "return 0;\n"; }
                                        else if (expression[1] == "<" && userLevel >= jobLevel) { levelExpression += "return 0;\n"; }
                                        user = null;
                                    }
                                    else if (expression[1] == "==")
                                    {
                                        levelExpression += ("if($(\"" + expression[0] + "\").value()==\"" + expression[2]);
                                        for (int j = 3; j < expression.Length; j++) { levelExpression += (" " + expression[j]); }
                                        levelExpression += ("\"){} else{return 0;}\n");
                                    }
                                    else
                                    {
                                        // Any other operator compares the field's number() against
                                        // the value, both written into the script as they are.
                                        levelExpression += "if($(\"" + expression[0] + "\").number()" + expression[1] + expression[2] + "){} else{return 0;}\n";
                                    }
                                }
                            }
                            String responsorEntryLimits = conditions[conditions.Length - 1];
                            if (responsorEntryLimits.Length > 0)
                            {
                                if (responsorEntryLimits.Substring(responsorEntryLimits.Length - 1, 1) != ",") { responsorEntryLimits += ","; }
                                couserLib.Icolloa_user user = (couserLib.Icolloa_user)Session["user"];
                                // This layout has no "!" inversion: a user who is not in any
                                // listed role makes check() return 0.
                                if (user.isRoleOf(responsorEntryLimits) < 1)
                                {
                                    levelExpression += "return 0;\n";
                                }
                                user = null;
                            }
                            // If the separator is absent, the whole string is the body and
                            // levelExpression stays empty.
                            operation = operation.Substring(startSeperator + seperator.Length);
                        }
                        this.Response.Write("<div id=_oTaskflowConditon style='display:none'><img src=../images/stop.gif> [ " + m_event + " ] <span id=_oErrorMessage></span><fieldset><legend>source code</legend><code>" + operation + "</code></fieldset><br><script language=javaScript>workflowActionsShow('cancelByOK');</script></div>");
                        this.Response.Write("<div style='display:none'>" + m_object + "</div><script language=javaScript>");
                        Response.Write("try{function check(){" + levelExpression + operation.Replace("<br>", "\r\n").Replace("&quot;", "\"") + ";\r\nreturn 1;} location.replace(ajax(location.href+'&action='+check()));}");
                        Response.Write("catch(e){document.getElementById('_oErrorMessage').innerHTML=(typeof(e)=='object'?e.message:e); document.getElementById('_oTaskflowConditon').style.display='block'; formOnLoad();}");
                        Response.Write("</script><br>");
                    }
                    Response.Write(Session["system.form.foot"]);
                    colloa = null;
                    script = null;
                    conditionRs = null;
                }
                catch (Exception err)
                {
                    // Buffered output is cleared so that only the error page is returned, with the
                    // exception message put into the application's error template.
                    this.Response.Clear();
                    this.Response.Write(((string)Session["system.form.head"]).Replace("[!name]", "Error"));
                    this.Response.Write(((string)Application["system.ui.error"]).Replace("[!error]", err.Message));
                    this.Response.Write(Session["system.form.foot"]);
                }
                workflow = null;
            }
            else
            {
                // Callback round: the action comes from check() (0 or 1) or from the comments
                // form.
                comvcLib.Icolloa_workflow workflow = (comvcLib.Icolloa_workflow)Session["workflow"];
                if (workflow != null)
                {
                    try
                    {
                        int nAction = Convert.ToInt32(action);
                        string viewState = Request.QueryString["viewState"];
                        // viewState is present only when the callback comes from the comments
                        // form.
                        if (viewState != null)
                        {
                            object m_business = System.Type.Missing;
                            object m_event = System.Type.Missing;
                            object m_object = System.Reflection.Missing.Value;
                            object m_code = System.Reflection.Missing.Value;
                            object m_rule = System.Reflection.Missing.Value;
                            workflow.onInput(context, ref m_business, ref m_event, ref m_object, ref m_code, ref m_rule);
                            ADODB.Recordset conditionRs = (ADODB.Recordset)m_business;
                            // The packed comment and links are stored in the messageX field of the
                            // record that onInput returned.
                            conditionRs.Fields["messageX"].Value = (string)viewState;

                            int alreadyUsingN = 0;
                            String responsor = conditionRs.Fields["responsor"].Value;
                            for (int i = 0; i < responsor.Length; i++) { if (responsor[i] == ',') { alreadyUsingN++; } }

                            codataLib.Icolloa_dbs dbs = (codataLib.Icolloa_dbs)Session["dbs"];
                            int alreadyStarted = (int)dbs.executeScalar("select count(*) from messageX where flowSid>0 and modelloSid=" + conditionRs.Fields["sid"].Value + " and statusX>0 and ownerX<>" + ((couserLib.Icolloa_user)Session["user"]).uid + " and contentX like '%<b>" + Convert.ToString(m_event).Replace("'", "''") + "</b>%'");
                            dbs = null;
                            conditionRs = null;

                            if (alreadyStarted < alreadyUsingN - 1) { nAction = 151; }
                        }
                        // After the action is submitted, the wrapper for this context names the
                        // next page. Its URL is written back, carrying the context and the
                        // re-encoded name.
                        workflow.submitInput(context, nAction, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                        comvcLib.Icolloa_context_wrapper contextWrapper = workflow[context];
                        this.Response.Write(contextWrapper.onInput(System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value) + ".aspx?context=" + context + "&name=" + Server.UrlEncode(Request.QueryString["name"]));
                        contextWrapper = null;
                    }
                    catch (Exception err) { this.Response.Write(err.Message); }
                }
                else
                {
                    // Unlike the first round, a missing workflow gives plain text rather than a
                    // login redirect.
                    this.Response.Write("invalid session");
                }
                workflow = null;
            }
        }
    }
}
