/*
 * Serves a workflow step that lets the user pick the next responders and participants, enter a
 * comment, attach files and optionally send a carbon copy. A request without an action renders
 * that form. The workflow object from the session supplies a recordset, a flow name, a selection
 * mode, a step label and an optional event script through onInput. The rendered client script
 * packs the choices into a hidden viewState field. A request with an action reads the workflow
 * again, writes the unpacked choices into the recordset, calls submitInput and replies with the
 * URL of the next page.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace view.view {
	public partial class formToSelectResponsor: System.Web.UI.Page {
		protected void Page_Load(object sender, EventArgs e) {
			// A negative expiry makes the browser treat each rendering as stale, so a reopened
			// form is always rebuilt from the current workflow state.
			Response.Expires = -1;
			// Buffering keeps output on the server until the end, which lets the catch block below
			// clear a half-written form.
			Response.Buffer = true;

			string action=Request.QueryString["action"];
			// Convert.ToInt32 returns 0 for a null string, so a missing context parameter becomes
			// context 0.
			int context=System.Convert.ToInt32(Request.QueryString["context"]);
	if(action==null) { //主界面:显示待选的下一步响应者
	comvcLib.Icolloa_workflow oWorkflow=(comvcLib.Icolloa_workflow)Session["workflow"];
	// Without a workflow in the session the page hands off to the login routine and writes nothing
	// else.
	if(oWorkflow==null) { Global.colloaLogin(Application,Session,null,Response); return; }
	try {
		object oRst,sFlowName,nSelMode,sProcX,sEvent;
		// Type.Missing is the COM marker for an omitted optional argument; onInput overwrites each
		// by reference with the recordset, flow name, selection mode, step label and event script.
		oRst=sFlowName=nSelMode=sProcX=sEvent=System.Type.Missing;
		oWorkflow.onInput(context,ref oRst,ref sFlowName,ref nSelMode,ref sProcX,ref sEvent);

		Response.Write(((string)Session["system.form.head"]).Replace("[!name]",Server.HtmlEncode(Server.UrlDecode(Request.QueryString["name"]))));
		Response.Write("<form onsubmit='return false;'>:::::: "+sFlowName+" ::::::");
		// Modes 10 and 11 show one list built from an empty source plus a checkbox that adds the
		// forwardOnce flag on submit.
		if((int)nSelMode==10 || (int)nSelMode==11) {
			Response.Write("<fieldset><legend><script language=javaScript>document.write(translate['select']);</script></legend><div id=_div.dbf.responsor style='height:220px;overflow:auto'>");
			ShowUsers("",null);
			Response.Write("</div></fieldset>");
			Response.Write("<div style='padding:5px;'><input type=checkbox id=oForwardOnce checked><script language=javaScript>document.write(translate['setTaskProcessed']);</script></div>");
					} else if((int)nSelMode>=0) {
			Response.Write("<table border=0 cellSpacing=0 cellPadding=0 rules=none><tr><td>"); //选择框(左部分)
			// The responder panel appears when the mode is above 0 or the recordset names a
			// responder source; mode 0 with an empty source shows none.
			if((int)nSelMode>0 || ((ADODB.Recordset)oRst).Fields["responsorSource"].ActualSize>0) {
				Response.Write("<fieldset><legend><script language=javaScript>document.write(translate['selectNextResponsor']);</script></legend><div id=_div.dbf.responsor style='height:220px;overflow:auto'>");
				ShowUsers(((ADODB.Recordset)oRst).Fields["responsorSource"].Value,(ADODB.Recordset)oRst);
				Response.Write("</div></fieldset>");
			}
			Response.Write("</td>");
			if(((ADODB.Recordset)oRst).Fields["participantsSource"].ActualSize>0) {
				comvcLib.Icolloa_catalogue oCatalogue=(comvcLib.Icolloa_catalogue)Session["catalogue"];
				// When viewType contains "Phone" after its first character, the participants panel
				// moves to its own row below the responders.
				if(oCatalogue.viewType.IndexOf("Phone")>0) { Response.Write("</tr><tr>"); }
				oCatalogue=null;
				Response.Write("<td><fieldset><legend><script language=javaScript>document.write(translate['selectNextParticipants']);</script>["+sProcX+"]</legend><div id=_div.dbf.participants style='height:220px;overflow:auto'>");
				ShowUsers(((ADODB.Recordset)oRst).Fields["participantsSource"].Value,(ADODB.Recordset)oRst);
				Response.Write("</div></fieldset></td>");
			}
			Response.Write("</tr></table>");
		}

		// Prefill applies only when the stored comment has an original value and the object-typed
		// Value and OriginalValue differ under !=.
		if(!(((ADODB.Recordset)oRst).Fields["messageX"].OriginalValue is System.DBNull) && ((ADODB.Recordset)oRst).Fields["messageX"].Value!=((ADODB.Recordset)oRst).Fields["messageX"].OriginalValue) {
			// A stored comment holds the text, then two separators, then the attachment markup;
			// each separator is 17 characters, hence the 34 skipped below.
			int nPos=((string)((ADODB.Recordset)oRst).Fields["messageX"].Value).IndexOf("<!---seperator--><!---seperator-->");
			if(nPos>=0) {
				Response.Write("<fieldset><legend><script language=javaScript>document.write(translate['inputComments']);</script></legend><textarea id=dbf.messageX class=fieldEditable style='height:120px'>"+HttpUtility.HtmlEncode(((string)((ADODB.Recordset)oRst).Fields["messageX"].Value).Substring(0,nPos))+"</textarea>");
				Response.Write("<table border=0><tr><td style='width:5px;'></td><td style='width:85px;'><script language=javaScript>document.write(translate['attachments']);</script>:</td><td id='dbf.links' dbf.source='files'><i onclick=\"fieldGetValueBySource('dbf.links',this);\" class='fa fa-lg colloa-file'></i><div id='e.dbf.links'>"+(((string)((ADODB.Recordset)oRst).Fields["messageX"].Value).Substring(nPos+34).Replace("&quot;","'"))+"</div></td></tr>");
				// A record still being added (adEditAdd) gets no carbon-copy row, in this branch
				// and both others.
				if(((ADODB.Recordset)oRst).EditMode==ADODB.EditModeEnum.adEditAdd) {
					Response.Write("</tbody></table></fieldset></form>");
				} else {
					Response.Write("<tr><td></td><td><script language=javaScript>document.write(translate['cc']);</script>:</td><td id='dbf.cc' dbf.source='form.fieldSource.userX0'><i onclick=\"fieldGetValueBySource('dbf.cc',this);\" class='fa fa-lg colloa-field'></i><div id='e.dbf.cc'>&nbsp;</div></td></tr></tbody></table></fieldset></form>");
				}
			} else {
				Response.Write("<fieldset><legend><script language=javaScript>document.write(translate['inputComments']);</script></legend><textarea id=dbf.messageX class=fieldEditable style='height:120px'></textarea>");
				Response.Write("<table border=0><tr><td style='width:5px;'></td><td style='width:85px;'><script language=javaScript>document.write(translate['attachments']);</script>:</td><td id='dbf.links' dbf.source='files'><i onclick=\"fieldGetValueBySource('dbf.links',this);\" class='fa fa-lg colloa-file'></i><div id='e.dbf.links'>&nbsp;</div></td></tr>");
				if(((ADODB.Recordset)oRst).EditMode==ADODB.EditModeEnum.adEditAdd) {
					Response.Write("</tbody></table></fieldset></form>");
				} else {
					Response.Write("<tr><td></td><td><script language=javaScript>document.write(translate['cc']);</script>:</td><td id='dbf.cc' dbf.source='form.fieldSource.userX0'><i onclick=\"fieldGetValueBySource('dbf.cc',this);\" class='fa fa-lg colloa-field'></i><div id='e.dbf.cc'>&nbsp;</div></td></tr></tbody></table></fieldset></form>");
				}
			}
		} else {
			Response.Write("<fieldset><legend><script language=javaScript>document.write(translate['inputComments']);</script></legend><textarea id=dbf.messageX class=fieldEditable style='height:120px'></textarea>");
			Response.Write("<table border=0 cellSpacing=0 cellPadding=0><tr><td style='width:5px;'></td><td style='width:85px;'><script language=javaScript>document.write(translate['attachments']);</script>:</td><td id='dbf.links' dbf.source='files'><i onclick=\"fieldGetValueBySource('dbf.links',this);\" class='fa fa-lg colloa-file'></i><div id='e.dbf.links'>&nbsp;</div></td></tr>");
			if(((ADODB.Recordset)oRst).EditMode==ADODB.EditModeEnum.adEditAdd) {
				Response.Write("</tbody></table></fieldset></form>");
			} else {
				Response.Write("<tr><td></td><td><script language=javaScript>document.write(translate['cc']);</script>:</td><td id='dbf.cc' dbf.source='form.fieldSource.userX0'><i onclick=\"fieldGetValueBySource('dbf.cc',this);\" class='fa fa-lg colloa-field'></i><div id='e.dbf.cc'>&nbsp;</div></td></tr></tbody></table></fieldset></form>");
			}
		}

		// This second form carries only the hidden viewState field; the client script addresses it
		// as document.forms[1].
		Response.Write("<form method='post'><input type=hidden id=viewState name=viewState></form><script language=javaScript>");
		// Subject strings have double quotes turned into &quot; and are then JavaScript-encoded so
		// they sit safely inside the quoted literal; an empty field yields an empty string.
		Response.Write("\n var taskXsid_formToselectResponsor="+((ADODB.Recordset)oRst).Fields["sid"].Value+
			", taskXsubject_formToselectResponsor=\""+(((ADODB.Recordset)oRst).Fields["subject"].ActualSize>0?HttpUtility.JavaScriptStringEncode(((string)((ADODB.Recordset)oRst).Fields["subject"].Value).Replace("\"","&quot;")):"")+"\""+
			", taskXsubSubject_formToselectResponsor=\""+(((ADODB.Recordset)oRst).Fields["subSubject"].ActualSize>0?HttpUtility.JavaScriptStringEncode(((string)((ADODB.Recordset)oRst).Fields["subSubject"].Value).Replace("\"","&quot;")):"")+"\";");
		// If the responder list holds exactly one checkbox it starts checked; an optional page
		// hook then receives the flow sid, step source and flow name.
		Response.Write("\n function onLoad(){var o=document.getElementById('_div.dbf.responsor'); if(o){ var ec=o.getElementsByTagName('INPUT'); if(ec.length==1) ec[0].checked=true; }if(typeof(window.onLoad_formToselectResponsor)=='function') onLoad_formToselectResponsor("+((ADODB.Recordset)oRst).Fields["flowSid"].Value+",\""+((ADODB.Recordset)oRst).Fields["procXSource"].Value+"\",\""+sFlowName+"\"); }");
		string sScript="",sScriptHideInNew="";
		// The event value counts only when onInput returned a string; it is split at a hidden div,
		// the part before it being script and the rest markup written after the script block.
		if(sEvent.GetType()==typeof(string)) {
			int nPos=((string)sEvent).IndexOf("<div style='display:none'>");
			if(nPos>-1) {
				sScript=((string)sEvent).Substring(0,nPos);
				// A script wrapped in {% %} is run on the server at submit time, so it adds no
				// client code here.
				if(sScript.StartsWith("{%") && sScript.EndsWith("%}")) { sScript=""; } else {
					colloaLib.Icolloa_session oSess=(colloaLib.Icolloa_session)Session["colloa"];
					comvcLib.Icolloa_script oScript=(comvcLib.Icolloa_script)oSess["script"];
					sScript=oScript.evalStringByRs((ADODB.Recordset)oRst,sScript.Replace("<br>","\n").Replace("&quot;","\""),1,0,null);
					// The evaluated script runs inside a function given the four comma-joined
					// selection lists; a thrown error is shown and makes onActionAfter return 0,
					// stopping the action.
					sScript="if(!(function(sResponsorSids,sResponsors,sParticipantSids,sParticipants){try{"+sScript+";\r\n return 1;}catch(e){alert('[ '+translate['eventHandle']+' ] '+(typeof(e)=='object'?e.message:e)); return 0;}}(sResponsorSids,sResponsors,sParticipantSids,sParticipants))) return 0;";
					sScriptHideInNew=((string)sEvent).Substring(nPos);
					oSess=null;
					oScript=null;
				}
			}
		}

		Response.Write("\n function onActionAfter(nActionId, sName, bPostForm){if(nActionId>0){var sResponsorSids='', sResponsors='', sParticipantSids='', sParticipants='';var o=document.getElementById('_div.dbf.responsor'); if(o) {var e, ec=o.getElementsByTagName('INPUT');for(var i=0;i<ec.length;i++) { e=ec[i]; if(e.checked) { sResponsorSids+=e.id+','; sResponsors+=e.name+',';} } }");
		// Mode 0 allows an empty responder selection; any mode above 0, including 10 and 11,
		// insists on at least one.
		if((int)nSelMode>0) {
			Response.Write("if(sResponsorSids.length==0){ alert(translate['selectNextResponsor']); return 0; }");
		}
		// viewState is built as responder ids, responder names, participant ids, participant names
		// and comment joined by separators, with the escaped attachment markup appended straight
		// after the comment; escape leaves '+', which query decoding would turn into a space, so
		// it is sent as %2B. Over 2000 characters the action is refused.
		Response.Write("o=document.getElementById('_div.dbf.participants'); if(o){var e, ec=o.getElementsByTagName('INPUT');for(var i=0;i<ec.length;i++) { e=ec[i]; if(e.checked) { sParticipantSids+=e.id+','; sParticipants+=e.name+',';} } }if(typeof(window.onActionBefore_formToselectResponsor)=='function' && onActionBefore_formToselectResponsor(nActionId,sName,bPostForm,sResponsorSids,sResponsors,sParticipantSids,sParticipants)<1) return 0;"+sScript+"document.forms[1].viewState.value=escape(sResponsorSids+'<!---seperator-->'+sResponsors+'<!---seperator-->'+sParticipantSids+'<!---seperator-->'+sParticipants+'<!---seperator-->'+document.getElementById('dbf.messageX').value.replace(/\\r\\n/g,'<br>').replace(/\\n/g,'<br>')).replace(/\\+/g,'%2B')+escape(document.getElementById('e.dbf.links').innerHTML.replace(/'/g,'&quot;')); o=document.getElementById('oForwardOnce'); if(o&&o.checked) document.forms[1].viewState.value+='<!---seperator-->forwardOnce'; if(document.forms[1].viewState.value.length>2000) { alert('buffer overflowed then 2000 characters'); return 0; }");
		if(((ADODB.Recordset)oRst).EditMode!=ADODB.EditModeEnum.adEditAdd) {
			// For an existing record a non-empty carbon-copy list triggers $sendMessage with the
			// flow name, subject, comment and record sid; a result below 1 stops the action.
			Response.Write("var sCC=document.getElementById('e.dbf.cc').innerHTML.replace('<br>','').replace('&nbsp;','');if(sCC.length>0 && $sendMessage(\""+sFlowName+" : "+HttpUtility.JavaScriptStringEncode((""+((ADODB.Recordset)oRst).Fields["subject"].Value).Replace("\"","&quot;"))+"\", sCC, '', \"[ <b>"+sFlowName+"</b> ] \"+document.getElementById('dbf.messageX').value+\"<br><p class=textGray>"+"--------------- the relevant form as below -------------------"+"</p>\", '"+((ADODB.Recordset)oRst).Fields["sid"].Value+"') < 1) return 0;");
		}
		// The first brace closes the nActionId>0 block, so the after-hook also runs for
		// non-positive actions.
		Response.Write("}if(typeof(window.onActionAfter_formToselectResponsor)=='function' && onActionAfter_formToselectResponsor(nActionId,sName,bPostForm)<1) return 0;"+"return 1; }");
		Response.Write("\n"+" workflowActionsShow('okCancel');formOnLoad();</script><br>"+sScriptHideInNew);
		Response.Write((string)Session["system.form.foot"]);
		oRst=null;
	} catch(Exception ex) {
		// Clear drops the partly written form so only the error page below is sent.
		Response.Clear();
		Response.Write(((string)Session["system.form.head"]).Replace("[!name]","Error"));
		Response.Write(((string)Application["system.ui.error"]).Replace("[!error]",ex.Message));
		Response.Write((string)Session["system.form.foot"]);
	}
	oWorkflow=null;
	return;
	}

	comvcLib.Icolloa_workflow oActionWorkflow=(comvcLib.Icolloa_workflow)Session["workflow"];
	if(oActionWorkflow==null) { Response.Write("invalid session"); return; }
	try {
		// A non-numeric action throws here and the catch writes the exception message as the
		// reply.
		int nActionId=System.Convert.ToInt32(action);
		// Non-positive actions skip the recordset update and go straight to submitInput.
		if(nActionId>0) {
			object oRst,sFlowName,nSelMode,sProcX,sEvent;
			oRst=sFlowName=nSelMode=sProcX=sEvent=System.Type.Missing;
			oActionWorkflow.onInput(context,ref oRst,ref sFlowName,ref nSelMode,ref sProcX,ref sEvent);
			
				// Re-reading the step with onInput gives the same recordset the form was rendered
				// from.
				if(sEvent.GetType()==typeof(string)) {
					int nPos=((string)sEvent).IndexOf("<div style='display:none'>");
					if(nPos>-1) {
						string sScript=((string)sEvent).Substring(0,nPos);
						// The {% %} script skipped while rendering is evaluated here; any
						// non-empty result is thrown, so its text becomes the reply and nothing is
						// submitted.
						if(sScript.StartsWith("{%") && sScript.EndsWith("%}")) { 
							colloaLib.Icolloa_session oSess=(colloaLib.Icolloa_session)Session["colloa"];
							comvcLib.Icolloa_script oScript=(comvcLib.Icolloa_script)oSess["script"];
							sScript=oScript.evalStringByRs((ADODB.Recordset)oRst,sScript.Replace("<br>","\n").Replace("&quot;","\""),1,0,null);
							if(sScript.Length>0) { throw new System.Exception(sScript); }
							oScript=null;
							oSess=null;
						}
					}
				}
			

				// A missing viewState makes Split throw, and the catch reports it; parts 0 to 4
				// are expected, and a part 5 exists only when forwardOnce was appended.
				string viewState=Request.QueryString["viewState"];
				string[] sResponsors=viewState.Split(new string[] {"<!---seperator-->"},StringSplitOptions.None);
				// Mode 11 appends to the participant fields and mode 10 to the responder fields.
				// For example, a viewState of "u1,", sep, "u1,", sep, sep, sep, "hi" gives five
				// parts and messageX "[<b>Flow u1,</b>] hi"; adding sep "forwardOnce" gives six
				// parts and switches the action to 10.
				if((int)nSelMode==11) {
					((ADODB.Recordset)oRst).Fields["participants"].Value=(""+((ADODB.Recordset)oRst).Fields["participants"].Value)+sResponsors[0];
					((ADODB.Recordset)oRst).Fields["participantsSource"].Value=(""+((ADODB.Recordset)oRst).Fields["participantsSource"].Value)+sResponsors[1];
					((ADODB.Recordset)oRst).Fields["messageX"].Value="["+"<b>"+sFlowName+" "+sResponsors[1]+"</b>] "+sResponsors[4];
					if(sResponsors.Length>5) { nActionId=10; }
				} else if((int)nSelMode==10) {
					((ADODB.Recordset)oRst).Fields["responsor"].Value=(""+((ADODB.Recordset)oRst).Fields["responsor"].Value)+sResponsors[0];
					((ADODB.Recordset)oRst).Fields["responsorSource"].Value=(""+((ADODB.Recordset)oRst).Fields["responsorSource"].Value)+sResponsors[1];
					((ADODB.Recordset)oRst).Fields["messageX"].Value="["+"<b>"+sFlowName+" "+sResponsors[1]+"</b>] "+sResponsors[4];
					if(sResponsors.Length>5) { nActionId=10; }
				} else if((int)nSelMode>=0) {
					((ADODB.Recordset)oRst).Fields["responsor"].Value=sResponsors[0];
					((ADODB.Recordset)oRst).Fields["responsorSource"].Value=sResponsors[1];
					((ADODB.Recordset)oRst).Fields["participants"].Value=sResponsors[2];
					((ADODB.Recordset)oRst).Fields["participantsSource"].Value=sResponsors[3];
					((ADODB.Recordset)oRst).Fields["messageX"].Value="["+"<b>"+sFlowName+"</b>] "+sResponsors[4];
				} else {
					((ADODB.Recordset)oRst).Fields["messageX"].Value="["+"<b>"+sFlowName+"</b>] "+sResponsors[4];
				}
			
			oRst=null;
			
				// submitInput receives the possibly changed action id together with the page name
				// from the query.
				oActionWorkflow.submitInput(context,nActionId,Request.QueryString["name"],System.Reflection.Missing.Value,System.Reflection.Missing.Value,System.Reflection.Missing.Value,System.Reflection.Missing.Value);
			
		} else {
			oActionWorkflow.submitInput(context,nActionId,Request.QueryString["name"],System.Reflection.Missing.Value,System.Reflection.Missing.Value,System.Reflection.Missing.Value,System.Reflection.Missing.Value);
		}
		// The reply is plain text: the page name the context's onInput returns, plus ".aspx" and
		// the context and name query values.
		comvcLib.Icolloa_context_wrapper oContext=oActionWorkflow[context];
		object oMissing1=System.Reflection.Missing.Value,oMissing2=System.Reflection.Missing.Value,oMissing3=System.Reflection.Missing.Value,oMissing4=System.Reflection.Missing.Value,oMissing5=System.Reflection.Missing.Value;
		Response.Write(oContext.onInput(ref oMissing1,ref oMissing2,ref oMissing3,ref oMissing4,ref oMissing5)+".aspx?context="+context+"&name="+Server.UrlEncode(Request.QueryString["name"]));
		oContext=null;
	} catch(Exception ex) {
		Response.Write(ex.Message);
	}
	oActionWorkflow=null;
	return;
			//动作(选择执行下一步并返回前台运行下一步操作界面)
		}

		/// <summary>
		/// Writes the checkbox markup that UserBoxes builds for the given source using the
		/// session's database object; the recordset argument is not passed on.
		/// </summary>
		void ShowUsers(string source, ADODB.Recordset rs) {
			Response.Write(mvc.formToSelectResponsor.UserBoxes((codataLib.Icolloa_dbs)Session["dbs"], source));
		}
	}
}
