/*
 * Shows a form for picking one of the process's earlier routes, with an optional comment, and
 * submits that choice. In render mode the workflow's onInput returns a title and a history list.
 * The history is inserted verbatim as the body of a JavaScript array literal in two generated
 * client functions: onLoad draws the choices, and onActionAfter packs the selected one into the
 * hidden viewState field. In action mode the viewState is split into five parts and written into
 * fields of the form recordset before the input is submitted. The workflow comes from the ASP.NET
 * session; error handling matches the other form handlers.
 */
using System;
using System.Web;
using System.Web.SessionState;
using ADODB;
using comvcLib;

namespace view.mvc
{
    public class formToSelectOldProc : IHttpHandler,IReadOnlySessionState,IRequiresSessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.Expires=-1;
            context.Response.Buffer = true;

            String action = context.Request.QueryString["action"];
            Int32 webContextSid = Convert.ToInt32(context.Request.QueryString["context"]);

            if(action==null) {
                Icolloa_workflow workflow = (Icolloa_workflow)context.Session["workflow"];
                if(workflow == null) {
                    Global.colloaLogin(context.Application,context.Session,null,context.Response);
                    return;
                }

                try {
                    Object oRecordset=System.Type.Missing,oTitle=System.Type.Missing,oProcX=System.Type.Missing,oScript=System.Reflection.Missing.Value,oParameter=System.Reflection.Missing.Value;
                    workflow.onInput(webContextSid,ref oRecordset,ref oTitle,ref oProcX,ref oScript,ref oParameter);
                    Recordset recordsetProc = (Recordset)oRecordset;

                    context.Response.Write(((String)context.Session["system.form.head"]).Replace("[!name]",context.Server.HtmlEncode(context.Server.UrlDecode(context.Request.QueryString["name"]))));
                    // The two fieldsets are filled on the client: _div.dbf.procX by onLoad, and
                    // dbf.messageX holds the comment that onActionAfter reads.
                    context.Response.Write("<form onsubmit='return false;'>:::::: "+oTitle+" ::::::<fieldset id=_div.dbf.procX style='height:220px;overflow:auto'></fieldset><fieldset><legend><script language=javaScript>document.write(translate['inputComments']);</script></legend><textarea id=dbf.messageX class=fieldEditable style='height:120px'></textarea></fieldset></form>");

                    // This second form is document.forms[1], whose hidden viewState field carries
                    // the packed selection.
                    context.Response.Write("<form method='post'><input type=hidden id=viewState name=viewState></form><script language=javaScript>");

                    // Each history entry is read as [entry0, title, ..., last]; indices from
                    // length-2 down to 2, stepping by 2, are listed after the title. For a 7-item
                    // entry those are indices 5 and 3. The first listed item containing '+' past
                    // position 0 gets a checkbox whose value is its index. An empty history, or a
                    // first entry shorter than 5, shows "Operation not supported now".
                    context.Response.Write("function onLoad() {"
                        +"var sProcX='', aHistory = ["+oProcX+"];"
                        +"if(aHistory.length==0 || aHistory[0].length<5) {document.getElementById('_div.dbf.procX').innerHTML='Operation not supported now';}"
                        +"else {for(var i=0;i<aHistory.length;i++) {sProcX+=\"<input type=radio \"+(i==0?'checked':'')+\" name='_div.procX'><img src=../images/flow.gif> <b>\"+aHistory[i][1]+\"</b>\";sProcX+='<br>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;';var bFirstForwarded=false; for(var j=aHistory[i].length-2;j>=2;) {"
                            +"if(!bFirstForwarded){if(aHistory[i][j].indexOf('+')>0){bFirstForwarded=true; sProcX+=' <input type=checkbox id=_div.forwardX.'+i+' value='+j+'>'; }}"
                            +"sProcX+=aHistory[i][j]+','; j--; j--;"
                        +" }sProcX+='<br>'; }document.getElementById('_div.dbf.procX').innerHTML=sProcX; } }");

                    // For the checked entry, pairs are taken from length-2 downward: item j goes
                    // to sResponsorSource and item j-1 to sResponsor, each followed by a comma.
                    // With no checkbox, or a checked one, the loop runs to index 2. An unchecked
                    // checkbox with value 5 stops it before index 5. For a 7-item entry and no
                    // stop this gives sources "e5,e3," and responsors "e4,e2,".
                    context.Response.Write("function onActionAfter(nActionId, sName, bPostForm){"
                        +"if(nActionId>0) {var ec = document.getElementsByName('_div.procX');"
                        +"if(ec.length==0) {alert('Operation not supported now'); return 0;}"
                        +"for(var i=0;i<ec.length;i++) { if(ec[i].checked) {var sResponsor='', sResponsorSource='', aHistory = ["+oProcX+"];"
                        +"var jStopped=1, chkForwardX=document.getElementById('_div.forwardX.'+i); if(chkForwardX&&!chkForwardX.checked) jStopped=chkForwardX.value;"
                            +"for(var j=aHistory[i].length-2;j>jStopped;) { sResponsorSource+=aHistory[i][j--]+','; sResponsor+=aHistory[i][j--]+','; }"
                        +"document.forms[1].viewState.value = escape(aHistory[i][0] + '<!---seperator-->' + aHistory[i][1] + '<!---seperator-->' + sResponsor + '<!---seperator-->' + sResponsorSource + '<!---seperator-->' + document.getElementById('dbf.messageX').value.replace(/\\r\\n/g,'<br>').replace(/\\n/g,'<br>')).replace(/\\+/g,'%2B'); } }"
                        +"if(document.forms[1].viewState.value.length > 2000) { alert('buffer overflowed then 2000 characters'); return 0; }"
                        +"} return 1; }");

                    context.Response.Write("workflowActionsShow('okCancel');formOnLoad();</script>");

                    context.Response.Write(context.Session["system.form.foot"]);
                }catch(Exception ex) {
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
                Object oRecordset=System.Type.Missing,oTitle=System.Type.Missing,oScript=System.Reflection.Missing.Value,oScriptSeq=System.Reflection.Missing.Value,oParameter=System.Reflection.Missing.Value;
                workflowX.onInput(webContextSid,ref oRecordset,ref oTitle,ref oScript,ref oScriptSeq,ref oParameter);
                Recordset recordsetForm = (Recordset)oRecordset;
                int nAction=Convert.ToInt32(action);

                // Only positive actions carry a viewState. Index 0 to 4 are entry0, title,
                // responsors, sources and comment, in the order onActionAfter joined them.
                if(nAction>0) {
                    String viewState = context.Request.QueryString["viewState"];
                    String[] proc = viewState.Split(new String[]{"<!---seperator-->"},StringSplitOptions.None);
                    recordsetForm.Fields["procX"].Value = proc[0];
                    recordsetForm.Fields["procXSource"].Value = proc[1];
                    recordsetForm.Fields["responsor"].Value = proc[2];
                    recordsetForm.Fields["responsorSource"].Value = proc[3];
                    recordsetForm.Fields["participants"].Value = null;
                    recordsetForm.Fields["participantsSource"].Value = null;
                    // The stored message is prefixed with the bold form title and route title,
                    // e.g. "[<b>Return Step2</b>] text".
                    recordsetForm.Fields["messageX"].Value = "[<b>"+oTitle+" "+proc[1]+"</b>] "+proc[4];

                    workflowX.submitInput(webContextSid,nAction,context.Request.QueryString["name"]);
                }else
                    workflowX.submitInput(webContextSid,nAction,context.Request.QueryString["name"]);

                recordsetForm = null;

                Icolloa_context_wrapper context_wrapper = workflowX[webContextSid];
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
