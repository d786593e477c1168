/*
 * Handles one workflow step in two modes. With no "action" query value, it asks the session's
 * workflow object for the step's recordset, flow name, task type, process label and event text,
 * then writes an HTML form for choosing the next responsors, participants, comments, attachments
 * and CC recipients, along with generated JavaScript. That script packs the choices into a hidden
 * viewState field. With an action, it reloads the same step, splits viewState on a separator, and
 * writes the parts into the recordset according to the task type. It then calls submitInput and
 * writes back the URL of the step that follows. Both modes need the "workflow" object in session
 * state.
 */
using System;
using System.Web;


namespace view.mvc
{
    /// <summary>
    /// formToSelectResponsor 的摘要说明
    /// </summary>
    public partial class formToSelectResponsor : IHttpHandler, System.Web.SessionState.IReadOnlySessionState
    {

        /// <summary>
        /// A missing "action" value selects the rendering branch; any "action" value selects the
        /// submit branch. Both branches identify the workflow step by the "context" query value.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            // Expires = -1 marks the response as already expired, so the browser does not reuse a
            // cached copy of the form.
            context.Response.Expires = -1;
            // Buffering holds all output until the end of the request, which lets the catch block
            // below call Response.Clear and drop a half-written form before writing the error
            // page.
            context.Response.Buffer = true;
            string sAction = context.Request.QueryString["action"];
            // Convert.ToInt32 turns a missing "context" value (null) into 0.
            int nContext = Convert.ToInt32(context.Request.QueryString["context"]);
            if (sAction == null)
            {
                comvcLib.Icolloa_workflow workflow = (comvcLib.Icolloa_workflow)context.Session["workflow"];
                if (workflow == null)
                {
                    // Without a workflow object in session, the request goes to the login routine
                    // and nothing else is written.
                    Global.colloaLogin(context.Application, context.Session, null, context.Response);
                    return;
                }
                try
                {
                    // Type.Missing only seeds the by-reference arguments of the onInput call;
                    // onInput fills in the recordset, flow name, task type, process label and
                    // event text.
                    object objRs = Type.Missing;
                    object sFlowName = Type.Missing;
                    object nTaskXType = Type.Missing;
                    object objEvent = Type.Missing;
                    object sProcX = Type.Missing;
                    workflow.onInput(nContext, ref objRs, ref sFlowName, ref nTaskXType, ref sProcX, ref objEvent);
                    ADODB.Recordset rs = (ADODB.Recordset)objRs;
                    // The session-held form header has its "[!name]" placeholder replaced by the
                    // "name" query value, which is URL-decoded first and then HTML-encoded.
                    context.Response.Write(((string)context.Session["system.form.head"]).Replace("[!name]", context.Server.HtmlEncode(context.Server.UrlDecode(context.Request.QueryString["name"]))));
                    context.Response.Write("<form onsubmit='return false;'>:::::: " + sFlowName + " ::::::");
                    //responsor
                    if ((int)nTaskXType == 10 || (int)nTaskXType == 11)
                    {
                        // Task types 10 and 11 get a single selection list built with an empty
                        // source and no recordset, plus a checkbox that starts checked. When that
                        // checkbox is still checked on submit, the client script adds
                        // "forwardOnce" to viewState.
                        context.Response.Write("<fieldset><legend><script language=javaScript>document.write(translate['select']);</script></legend><div id=_div.dbf.responsor style='height:220px;overflow:auto'>");
                        this.ShowUsers(context, "", null);
                        context.Response.Write("</div></fieldset>");
                        context.Response.Write("<div style='padding:5px;'><input type=checkbox id=oForwardOnce checked><script language=javaScript>document.write(translate['setTaskProcessed']);</script></div>");
                    }
                    else if ((int)nTaskXType >= 0)
                    {
                        // Every other non-negative task type lays out the lists side by side in a
                        // table. Negative types skip the selection lists entirely and go straight
                        // to the comment area.
                        context.Response.Write("<table border=0 cellSpacing=0 cellPadding=0 rules=none><tr><td>");
                        // The responsor list appears when the task type is positive or the
                        // record's responsorSource is non-empty. Type 0 with an empty source
                        // leaves the table cell empty.
                        if ((int)nTaskXType > 0 || rs.Fields["responsorSource"].ActualSize > 0)
                        {
                            context.Response.Write("<fieldset><legend><script language=javaScript>document.write(translate['selectNextResponsor']);</script></legend><div id=_div.dbf.responsor style='height:220px;overflow:auto'>");
                            this.ShowUsers(context, rs.Fields["responsorSource"].Value, rs);
                            context.Response.Write("</div></fieldset>");
                        }
                        context.Response.Write("</td>");
                        if (rs.Fields["participantsSource"].ActualSize > 0)
                        {//participant
                            // The participants list only appears when participantsSource is
                            // non-empty.
                            comvcLib.Icolloa_catalogue catalogue = (comvcLib.Icolloa_catalogue)context.Session["catalogue"];
                            // A viewType that contains "Phone" somewhere after its first character
                            // starts a new table row, so the participants list sits below the
                            // responsor list instead of beside it.
                            if (catalogue.viewType.IndexOf("Phone") > 0) context.Response.Write("</tr><tr>");
                            catalogue = null;
                            // The process label from onInput is shown in brackets after the
                            // participants legend.
                            context.Response.Write("<td><fieldset><legend><script language=javaScript>document.write(translate['selectNextParticipants']);</script>[" + sProcX + "]</legend><div id=_div.dbf.participants style='height:220px;overflow:auto'>");
                            this.ShowUsers(context, rs.Fields["participantsSource"].Value, rs);
                            context.Response.Write("</div></fieldset></td>");
                        }
                        context.Response.Write("</tr></table>");
                    }
                    /*message*/
                    if (!(rs.Fields["messageX"].OriginalValue is DBNull) && rs.Fields["messageX"].Value != rs.Fields["messageX"].OriginalValue)
                    {
                        // This branch runs only when messageX has a non-null original value and !=
                        // reports a difference. Both operands are object, so != compares them by
                        // reference. The doubled separator is 34 characters long and splits the
                        // stored value: for "ok" + separator + separator + "<a>f</a>", p is 2, the
                        // textarea gets "ok" and the attachment area gets "<a>f</a>".
                        int p = ((string)rs.Fields["messageX"].Value).IndexOf("<!---seperator--><!---seperator-->");
                        if (p >= 0)
                        {
                            context.Response.Write("<fieldset><legend><script language=javaScript>document.write(translate['inputComments']);</script></legend><textarea id='dbf.messageX' class=fieldEditable style='height:100px'>" + HttpUtility.HtmlEncode(((string)rs.Fields["messageX"].Value).Substring(0, p)) + "</textarea>");
                            // Turning "&quot;" back into single quotes undoes the client script,
                            // which replaces every single quote in the attachment HTML with
                            // "&quot;" before sending it.
                            context.Response.Write("<table border=0><tr><td style='width:5px;'></td><td style='width:85px;'><script language=javaScript>document.write(translate['attachments']);</script>:</td><td id='dbf.links' dbf.source='files'><i onclick=\"fieldGetValueBySource('dbf.links',this);\" class='fa fa-lg colloa-file'></i><div id='e.dbf.links'>" + ((string)rs.Fields["messageX"].Value).Substring(p + 34).Replace("&quot;", "'") + "</div></td></tr>");
                            // A record in add mode closes the form without a CC row. Any other
                            // record gets the CC row, and onActionAfter reads that row to send a
                            // copy message. The same choice is repeated in each comment-area
                            // variant below.
                            if (rs.EditMode == ADODB.EditModeEnum.adEditAdd) context.Response.Write("</tbody></table></fieldset></form>");
                            else context.Response.Write("<tr><td></td><td><script language=javaScript>document.write(translate['cc']);</script>:</td><td id='dbf.cc' dbf.source='form.fieldSource.userX0'><i onclick=\"fieldGetValueBySource('dbf.cc',this);\" class='fa fa-lg colloa-field'></i><div id='e.dbf.cc'>&nbsp;</div></td></tr></tbody></table></fieldset></form>");
                        }
                        else
                        {
                            // Without the doubled separator, the comment and attachment areas
                            // start empty, even though messageX changed.
                            context.Response.Write("<fieldset><legend><script language=javaScript>document.write(translate['inputComments']);</script></legend><textarea id='dbf.messageX' class=fieldEditable style='height:100px'></textarea>");
                            context.Response.Write("<table border=0><tr><td style='width:5px;'></td><td style='width:85px;'><script language=javaScript>document.write(translate['attachments']);</script>:</td><td id='dbf.links' dbf.source='files'><i onclick=\"fieldGetValueBySource('dbf.links',this);\" class='fa fa-lg colloa-file'></i><div id='e.dbf.links'>&nbsp;</div></td></tr>");
                            if (rs.EditMode == ADODB.EditModeEnum.adEditAdd) context.Response.Write("</tbody></table></fieldset></form>");
                            else context.Response.Write("<tr><td></td><td><script language=javaScript>document.write(translate['cc']);</script>:</td><td id='dbf.cc' dbf.source='form.fieldSource.userX0'><i onclick=\"fieldGetValueBySource('dbf.cc',this);\" class='fa fa-lg colloa-field'></i><div id='e.dbf.cc'>&nbsp;</div></td></tr></tbody></table></fieldset></form>");
                        }
                    }
                    else
                    {
                        // A null original messageX, or an unchanged one, also gives an empty
                        // comment area. This variant's table has no cell spacing or padding.
                        context.Response.Write("<fieldset><legend><script language=javaScript>document.write(translate['inputComments']);</script></legend><textarea id='dbf.messageX' class=fieldEditable style='height:100px'></textarea>");
                        context.Response.Write("<table border=0 cellSpacing=0 cellPadding=0><tr><td style='width:5px;'></td><td style='width:85px;'><script language=javaScript>document.write(translate['attachments']);</script>:</td><td id='dbf.links' dbf.source='files'><i onclick=\"fieldGetValueBySource('dbf.links',this);\" class='fa fa-lg colloa-file'></i><div id='e.dbf.links'>&nbsp;</div></td></tr>");
                        if (rs.EditMode == ADODB.EditModeEnum.adEditAdd) context.Response.Write("</tbody></table></fieldset></form>");
                        else context.Response.Write("<tr><td></td><td><script language=javaScript>document.write(translate['cc']);</script>:</td><td id='dbf.cc' dbf.source='form.fieldSource.userX0'><i onclick=\"fieldGetValueBySource('dbf.cc',this);\" class='fa fa-lg colloa-field'></i><div id='e.dbf.cc'>&nbsp;</div></td></tr></tbody></table></fieldset></form>");
                    }
                    // The generated script refers to this second form as document.forms[1] and
                    // writes the packed selections into its hidden viewState input.
                    context.Response.Write("<form method='post'><input type=hidden id=viewState name=viewState></form><script language=javaScript>");
                    // The record's sid, subject and subSubject become script globals. Double
                    // quotes in the subject and subSubject are replaced with "&quot;" before
                    // JavaScript string encoding, and an empty field becomes an empty string.
                    context.Response.Write("\n var taskXsid_formToselectResponsor=" + rs.Fields["sid"].Value + ", taskXsubject_formToselectResponsor=\"" + (rs.Fields["subject"].ActualSize > 0 ? HttpUtility.JavaScriptStringEncode(((string)rs.Fields["subject"].Value).Replace("\"", "&quot;")) : "") + "\", taskXsubSubject_formToselectResponsor=\"" + (rs.Fields["subSubject"].ActualSize > 0 ? HttpUtility.JavaScriptStringEncode(((string)rs.Fields["subSubject"].Value).Replace("\"", "&quot;")) : "") + "\";");
                    // onLoad pre-checks the only input in the responsor list when that list holds
                    // exactly one input. It then calls an optional page hook with the record's
                    // flowSid, procXSource and the flow name.
                    context.Response.Write("\n function onLoad(){"
                    + "var o=document.getElementById('_div.dbf.responsor'); if(o){ var ec=o.getElementsByTagName('INPUT'); if(ec.length==1) ec[0].checked=true; }"
                    + "if(typeof(window.onLoad_formToselectResponsor)=='function') onLoad_formToselectResponsor(" + rs.Fields["flowSid"].Value + ",\"" + rs.Fields["procXSource"].Value + "\",\"" + sFlowName + "\"); }");
                    /*onActionADD*/
                    string sEvent = "", sScript2Add = "";
                    // Event text before the hidden-div marker is script; everything from the
                    // marker on is markup appended after the closing script tag. Text not wrapped
                    // in "{%" and "%}" is evaluated on the server against the recordset and
                    // embedded in the client handler. Wrapped text is left out here, along with
                    // its trailing markup, because the submit branch runs it.
                    if (objEvent.GetType() == typeof(string) && ((string)objEvent).IndexOf("<div style='display:none'>") > -1)
                    {
                        int p = ((string)objEvent).IndexOf("<div style='display:none'>");
                        if (p > -1)
                        {
                            sEvent = ((string)objEvent).Substring(0, p);
                            if (!sEvent.StartsWith("{%") || !sEvent.EndsWith("%}"))
                            {
                                colloaLib.Icolloa_session colloa = (colloaLib.Icolloa_session)context.Session["colloa"];
                                comvcLib.Icolloa_script script = colloa["script"];
                                // Before evaluation, "<br>" is turned back into newlines and
                                // "&quot;" into double quotes.
                                sEvent = script.evalStringByRs(rs, sEvent.Replace("<br>", "\n").Replace("&quot;", "\""), 1, 0, null);
                                // The evaluated script runs inside a function that receives the
                                // four selection lists. A thrown exception shows an alert and
                                // returns 0, which makes onActionAfter return 0 and cancels the
                                // action.
                                sEvent = "if(!(function(sResponsorSids,sResponsors,sParticipantSids,sParticipants){try{" + sEvent + ";\r\n return 1;}catch(e){alert('[ '+translate['eventHandle']+' ] '+(typeof(e)=='object'?e.message:e)); return 0;}}(sResponsorSids,sResponsors,sParticipantSids,sParticipants))) return 0;";
                                sScript2Add = ((string)objEvent).Substring(p);
                                colloa = null;
                                script = null;
                            }
                            else sEvent = "";
                        }
                    }
                    // For positive action ids, each checked input contributes its id and its name,
                    // each followed by a comma. For example, checked inputs with ids 3 and 7 give
                    // sResponsorSids "3,7,".
                    context.Response.Write("\n function onActionAfter(nActionId, sName, bPostForm){if(nActionId>0){var sResponsorSids='', sResponsors='', sParticipantSids='', sParticipants='';var o=document.getElementById('_div.dbf.responsor'); if(o) {var e, ec=o.getElementsByTagName('INPUT');for(var i=0;i<ec.length;i++) { e=ec[i]; if(e.checked) { sResponsorSids+=e.id+','; sResponsors+=e.name+',';} } }");
                    // Every positive task type, including 10 and 11, requires at least one
                    // responsor before the action can go ahead.
                    if ((int)nTaskXType > 0) context.Response.Write("if(sResponsorSids.length==0){ alert(translate['selectNextResponsor']); return 0; }");
                    // viewState holds responsor ids, responsor names, participant ids, participant
                    // names, and the message with newlines turned into "<br>", separated by the
                    // separator. The string is escaped with "+" turned into "%2B", and the escaped
                    // attachment HTML is appended without a separator. A checked forwardOnce box
                    // adds a sixth segment. Anything longer than 2000 characters cancels the
                    // action. For records not in add mode, a non-empty CC list sends a message,
                    // and a result below 1 cancels the action.
                    context.Response.Write("o=document.getElementById('_div.dbf.participants'); if(o){var e, ec=o.getElementsByTagName('INPUT');for(var i=0;i<ec.length;i++) { e=ec[i]; if(e.checked) { sParticipantSids+=e.id+','; sParticipants+=e.name+',';} } }"
                    + "if(typeof(window.onActionBefore_formToselectResponsor)=='function' && onActionBefore_formToselectResponsor(nActionId,sName,bPostForm,sResponsorSids,sResponsors,sParticipantSids,sParticipants)<1) return 0;"
                    + sEvent
                    + "document.forms[1].viewState.value=escape(sResponsorSids+'<!---seperator-->'+sResponsors+'<!---seperator-->'+sParticipantSids+'<!---seperator-->'+sParticipants+'<!---seperator-->'+document.getElementById('dbf.messageX').value.replace(/\\r\\n/g,'<br>').replace(/\\n/g,'<br>')).replace(/\\+/g,'%2B')+escape(document.getElementById('e.dbf.links').innerHTML.replace(/'/g,'&quot;')); o=document.getElementById('oForwardOnce'); if(o&&o.checked) document.forms[1].viewState.value+='<!---seperator-->forwardOnce'; if(document.forms[1].viewState.value.length>2000) { alert('buffer overflowed then 2000 characters'); return 0; }"
                    + (rs.EditMode != ADODB.EditModeEnum.adEditAdd ? "var sCC=document.getElementById('e.dbf.cc').innerHTML.replace('<br>','').replace('&nbsp;','');if(sCC.length>0 && $sendMessage(\"" + sFlowName + " : " + HttpUtility.JavaScriptStringEncode(("" + rs.Fields["subject"].Value).Replace("\"", "&quot;")) + "\", sCC, '', \"[ <b>" + sFlowName + "</b> ] \"+document.getElementById('dbf.messageX').value+\"<br><p class=textGray>--------------- the relevant form as below -------------------</p>\", '" + rs.Fields["sid"].Value + "') < 1) return 0;" : "")
                    + "}"
                    + "if(typeof(window.onActionAfter_formToselectResponsor)=='function' && onActionAfter_formToselectResponsor(nActionId,sName,bPostForm)<1) return 0;"
                    + "return 1; }");
                    // Once the action buttons are shown and formOnLoad has run, the event markup
                    // kept from the hidden-div marker onward is written unchanged after the
                    // script.
                    context.Response.Write("\n workflowActionsShow('okCancel');formOnLoad();</script><br>" + sScript2Add);
                    context.Response.Write(context.Session["system.form.foot"]);
                    rs = null;
                }
                catch (Exception e)//err
                {
                    // Clearing the buffer throws away any partial form, so the reply is only the
                    // header with "Error" as its name, the application's error template filled
                    // with the exception message, and the footer.
                    context.Response.Clear();
                    context.Response.Write(((string)context.Session["system.form.head"]).Replace("[!name]", "Error"));
                    context.Response.Write(((string)context.Application["system.ui.error"]).Replace("[!error]", e.Message));
                    context.Response.Write(context.Session["system.form.foot"]);
                }
                workflow = null;
            }
            else
            {
                comvcLib.Icolloa_workflow workflow = (comvcLib.Icolloa_workflow)context.Session["workflow"];
                if (workflow == null)
                {
                    // In this branch a missing session gets a plain-text reply instead of the
                    // login routine.
                    context.Response.Write("invalid session");
                    return;
                }
                try
                {
                    // Only a positive action updates the recordset from viewState. Zero or a
                    // negative number goes straight to submitInput.
                    int nAction = Convert.ToInt32(sAction);
                    if (nAction > 0)
                    {
                        object objRs = Type.Missing;
                        object nTaskXType = Type.Missing;
                        object sProcX = Type.Missing;
                        object sFlowName = Type.Missing;
                        object objEvent = Type.Missing;
                        // The step's recordset and task data are fetched again for the same
                        // context, so the submitted values are written into that step's fields.
                        workflow.onInput(nContext, ref objRs, ref sFlowName, ref nTaskXType, ref sProcX, ref objEvent);
                        ADODB.Recordset rs = (ADODB.Recordset)objRs;

                        //event before
                        if (objEvent.GetType() == typeof(string) && ((string)objEvent).IndexOf("<div style='display:none'>") > -1)
                        {
                            // Only event text wrapped in "{%" and "%}" runs here, before any field
                            // is written. A non-empty result is thrown as an exception, and its
                            // text becomes the response through the catch below.
                            string sEvent = ((string)objEvent).Substring(0, ((string)objEvent).IndexOf("<div style='display:none'>"));
                            if (sEvent.StartsWith("{%") && sEvent.EndsWith("%}"))
                            {
                                colloaLib.Icolloa_session colloa = (colloaLib.Icolloa_session)context.Session["colloa"];
                                comvcLib.Icolloa_script script = colloa["script"];
                                sEvent = script.evalStringByRs(rs, sEvent.Replace("<br>", "\n").Replace("&quot;", "\""), 1, 0, null);
                                if (sEvent.Length > 0) throw new Exception(sEvent);
                                script = null;
                                colloa = null;
                            }
                        }

                        string viewState = context.Request.QueryString["viewState"];
                        // StringSplitOptions.None keeps empty segments, so positions stay fixed.
                        // For example, "3,<sep>Ann,<sep><sep><sep>hi" gives ["3,", "Ann,", "", "",
                        // "hi"].
                        string[] vStates = viewState.Split(new string[] { "<!---seperator-->" }, StringSplitOptions.None);
                        // Type 11 appends the first two segments to the participants fields. Those
                        // segments are the responsor-list ids and names, because types 10 and 11
                        // render only that one list. More than five segments means forwardOnce was
                        // sent, which switches the action to 10.
                        if ((int)nTaskXType == 11)
                        {
                            rs.Fields["participants"].Value += vStates[0];
                            rs.Fields["participantsSource"].Value += vStates[1];
                            rs.Fields["messageX"].Value = "[<b>" + sFlowName + " " + vStates[1] + "</b>] " + vStates[4];
                            if (vStates.Length > 5) nAction = 10;
                        }
                        else if ((int)nTaskXType == 10)
                        {
                            // Type 10 follows the same rules as type 11 but appends to the
                            // responsor fields.
                            rs.Fields["responsor"].Value += vStates[0];
                            rs.Fields["responsorSource"].Value += vStates[1];
                            rs.Fields["messageX"].Value = "[<b>" + sFlowName + " " + vStates[1] + "</b>] " + vStates[4];
                            if (vStates.Length > 5) nAction = 10;
                        }
                        else if ((int)nTaskXType >= 0)
                        {
                            // Other non-negative types replace all four selection fields with the
                            // submitted segments.
                            rs.Fields["responsor"].Value = vStates[0];
                            rs.Fields["responsorSource"].Value = vStates[1];
                            rs.Fields["participants"].Value = vStates[2];
                            rs.Fields["participantsSource"].Value = vStates[3];
                            // The message is prefixed with the bolded flow name in brackets; types
                            // 10 and 11 also include the chosen names in that prefix.
                            rs.Fields["messageX"].Value = "[<b>" + sFlowName + "</b>] " + vStates[4];
                        }
                        else
                        {
                            // Negative task types store only the prefixed message.
                            rs.Fields["messageX"].Value = "[<b>" + sFlowName + "</b>] " + vStates[4];
                        }
                        rs = null;
                        // submitInput gets the action number, which may have been switched to 10
                        // above, and the raw "name" query value.
                        workflow.submitInput(nContext, nAction, context.Request.QueryString["name"], System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                    }
                    else
                    {
                        workflow.submitInput(nContext, nAction, context.Request.QueryString["name"], System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                    }

                    // After submitting, the reply is the context wrapper's onInput address, with
                    // the context number and the URL-encoded name added as query values.
                    comvcLib.Icolloa_context_wrapper contextWrapper = workflow[nContext];
                    context.Response.Write(contextWrapper.onInput() + "?context=" + nContext + "&name=" + context.Server.UrlEncode(context.Request.QueryString["name"]));
                    contextWrapper = null;
                }
                catch (Exception e)
                {
                    // Any failure, including a rejected "{%...%}" event, is returned as the bare
                    // exception message.
                    context.Response.Write(e.Message);
                }
                workflow = null;
            }
        }
    }
}
