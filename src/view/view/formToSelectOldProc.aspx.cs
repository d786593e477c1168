/*
 * Serves a workflow form where the user chooses an earlier step from the process history and sends
 * the item back to it. With no action value, the page asks the session's workflow object for the
 * context's input and embeds the returned history string as a JavaScript array. Script in the page
 * then draws that history and packs the choice into a hidden viewState field. With an action
 * value, it fetches the same input again and, for a positive action, writes the unpacked parts
 * into the recordset before calling submitInput. It then writes the URL of the next page, built
 * from the context wrapper.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace view.view
{
    public partial class formToSelectOldProc : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Expires of -1 stops the browser from reusing a cached copy; the buffering allows
            // Response.Clear in the error path.
            Response.Expires = -1;
            Response.Buffer = true;

            string action = Request.QueryString["action"];
            // A missing context converts to 0, but a non-numeric one throws before any try block.
            int nContext = Convert.ToInt32(Request.QueryString["context"]);
            if (action == null)
            {
                comvcLib.Icolloa_workflow workflow = (comvcLib.Icolloa_workflow)Session["workflow"];
                if (workflow == null)
                {
                    Global.colloaLogin(Application, Session, null, Response);
                    return;
                }
                try
                {
                    // Type.Missing fills the optional COM ref parameters; onInput returns the
                    // recordset, the form name and the history string through them.
                    object objRs = Type.Missing;
                    object sFrmName = Type.Missing;
                    object wfHistoryString = Type.Missing;
                    object oMissing1 = Type.Missing;
                    object oMissing2 = Type.Missing;

                    workflow.onInput(nContext, ref objRs, ref sFrmName, ref wfHistoryString, ref oMissing1, ref oMissing2);

                    ADODB.Recordset rs = (ADODB.Recordset)objRs;
                    // The "[!name]" placeholder in the session header template is replaced with
                    // the URL-decoded, HTML-encoded name.
                    Response.Write(((string)Session["system.form.head"]).Replace("[!name]", Server.HtmlEncode(Server.UrlDecode(Request.QueryString["name"]))));
                    Response.Write("<form onsubmit='return false;'>:::::: " + sFrmName + " ::::::<fieldset id=_div.dbf.procX style='height:220px;overflow:auto'></fieldset><fieldset><legend><script language=javaScript>document.write(translate['inputComments']);</script></legend><textarea id=dbf.messageX class=fieldEditable style='height:120px'></textarea></fieldset></form>");
                    Response.Write("<form method='post'><input type=hidden id=viewState name=viewState></form><script language=javaScript>");
                    // The script needs a first history row of at least 5 items. Each row becomes a
                    // radio button, with the first one checked and labelled by item 1. Then every
                    // second item is shown from length-2 down to index 2. The first of these items
                    // with a '+' past position 0 gets a checkbox whose value is its index.
                    Response.Write("function onLoad() {var sProcX='', aHistory = [" + wfHistoryString + "];if(aHistory.length==0 || aHistory[0].length<5) {document.getElementById('_div.dbf.procX').innerHTML='Operation not supported now';}else {for(var i=0;i<aHistory.length;i++) {sProcX+=\"<input type=radio \"+(i==0?'checked':'')+\" name='_div.procX'><img src=../images/flow.gif> <b>\"+aHistory[i][1]+\"</b>\";sProcX+='<br>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;';var bFirstForwarded=false; for(var j=aHistory[i].length-2;j>=2;) {if(!bFirstForwarded){if(aHistory[i][j].indexOf('+')>0){bFirstForwarded=true; sProcX+=' <input type=checkbox id=_div.forwardX.'+i+' value='+j+'>'; }}sProcX+=aHistory[i][j]+','; j--; j--; }sProcX+='<br>'; }document.getElementById('_div.dbf.procX').innerHTML=sProcX; } }");
                    // Only for a positive action, the checked row is walked from length-2 down to
                    // jStopped in pairs: item j is the source and item j-1 is the responsor.
                    // jStopped is 1 unless that row's forward checkbox exists and is unchecked.
                    // For a row of length 7: j=5 takes items 5 and 4, j=3 takes items 3 and 2, and
                    // j=1 stops. escape leaves '+' unencoded, hence the %2B replace. Packed values
                    // over 2000 characters return 0.
                    Response.Write("function onActionAfter(nActionId, sName, bPostForm){if(nActionId>0) {var ec = document.getElementsByName('_div.procX');" + "if(ec.length==0) {alert('Operation not supported now'); return 0;}" +
                        "for(var i=0;i<ec.length;i++) { " +
                            "if(ec[i].checked) {var sResponsor='', sResponsorSource='', aHistory = [" + wfHistoryString + "];var jStopped=1, chkForwardX=document.getElementById('_div.forwardX.'+i); if(chkForwardX&&!chkForwardX.checked) jStopped=chkForwardX.value;" +
                            "for(var j=aHistory[i].length-2;j>jStopped;) { sResponsorSource+=aHistory[i][j--]+','; sResponsor+=aHistory[i][j--]+','; }document.forms[1].viewState.value = escape(aHistory[i][0] + '<!---seperator-->' + aHistory[i][1] + '<!---seperator-->' + sResponsor + '<!---seperator-->' + sResponsorSource + '<!---seperator-->' + document.getElementById('dbf.messageX').value.replace(/\\r\\n/g,'<br>').replace(/\\n/g,'<br>')).replace(/\\+/g,'%2B');" +
                         " } }if(document.forms[1].viewState.value.length > 2000) { alert('buffer overflowed then 2000 characters'); return 0; }} return 1; }");
                    Response.Write("workflowActionsShow('okCancel');formOnLoad();</script>");
                    Response.Write(Session["system.form.foot"]);
                }
                catch (Exception ex)
                {
                    // Partial output of the form is discarded so that only the error page is sent.
                    Response.Clear();
                    Response.Write(((string)Session["system.form.head"]).Replace("[!name]", "Error"));
                    Response.Write(((string)Application["system.ui.error"]).Replace("[!error]", ex.Message));
                    Response.Write(Session["system.form.foot"]);
                }
                workflow = null;
                return;
            }
            comvcLib.Icolloa_workflow actionWorkflow = (comvcLib.Icolloa_workflow)Session["workflow"];
            if (actionWorkflow == null)
                Response.Write("invalid session");
            else
            {
                try
                {
                    object wfHistoryString = Type.Missing, objRs = Type.Missing, sFrmName = Type.Missing, oMissing1 = Type.Missing, oMissing2 = Type.Missing;
                    // The recordset is fetched again because the posted choice must be written
                    // into the one the workflow holds for this context.
                    actionWorkflow.onInput(nContext, ref objRs, ref sFrmName, ref wfHistoryString, ref oMissing1, ref oMissing2);
                    ADODB.Recordset rs = (ADODB.Recordset)objRs;
                    int nAction = Convert.ToInt32(action);
                    if (nAction > 0)
                    {
                        string sViewState = Request.QueryString["viewState"];
                        // Parts in order: 0 procX, 1 its display name, 2 responsor, 3
                        // responsorSource, 4 the comment. A missing viewState or fewer than five
                        // parts throws and falls to the catch.
                        string[] aViewState = sViewState.Split(new string[] { "<!---seperator-->" }, StringSplitOptions.None);
                        rs.Fields["procX"].Value = aViewState[0];
                        rs.Fields["procXSource"].Value = aViewState[1];
                        rs.Fields["responsor"].Value = aViewState[2];
                        rs.Fields["responsorSource"].Value = aViewState[3];
                        // Participants are cleared so the item goes only to the responsors chosen
                        // from the history.
                        rs.Fields["participants"].Value = null;
                        rs.Fields["participantsSource"].Value = null;
                        // For example, with form name F and step S, the comment is stored as
                        // "[<b>F S</b>] " followed by the user's text.
                        rs.Fields["messageX"].Value = "[<b>" + sFrmName + " " + aViewState[1] + "</b>] " + aViewState[4];
                        actionWorkflow.submitInput(nContext, nAction, Request.QueryString["name"], Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    }
                    else
                        actionWorkflow.submitInput(nContext, nAction, Request.QueryString["name"], Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    rs = null;
                    comvcLib.Icolloa_context_wrapper context = actionWorkflow[nContext];
                    object arg1 = Type.Missing, arg2 = Type.Missing, arg3 = Type.Missing, arg4 = Type.Missing, arg5 = Type.Missing;
                    // The wrapper's onInput result names the next page; with context 3 the
                    // response reads "<result>.aspx?context=3&name=<encoded name>".
                    Response.Write(context.onInput(ref arg1, ref arg2, ref arg3, ref arg4, ref arg5) + ".aspx?context=" + nContext + "&name=" + Server.UrlEncode(Request.QueryString["name"]));
                    context = null;
                }
                catch (Exception ex)
                {
                    // In this branch, failures are returned as the bare exception message, not as
                    // the templated error page.
                    Response.Write(ex.Message);
                }
                actionWorkflow = null;
            }
        }
    }
}
