/*
 * Hosts an in-browser Word document editor for a logged-in session and also serves as that
 * editor's load and save endpoint. Without save or load flags it writes an HTML page that embeds
 * an ActiveX document control. The control calls back here with load=1 to fetch the file and posts
 * the edited document with save=1. Every file and template name from the query goes through
 * filePathOf, so it must resolve under the application's system.files.path folder. When a field
 * name is given, the save reply is script that the page evaluates to update a link in the opener
 * window.
 */
using System;
using colloaLib;

namespace view.addon
{
    public partial class wordEditor : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Icolloa_session session = (Icolloa_session)Session["colloa"];
            // A missing session or a non-positive sid sends the user to login and stops. Expires
            // -1 keeps that reply from being cached.
            if (session == null || session.sid <= 0) { Response.Expires = -1; Global.colloaLogin(Application, Session, null, Response); return; }
            
            try
            {
                if (Request.QueryString["save"] != null)
                {
                    string sFileData = "", sFilePath = (string)Application["system.files.path"], sFile = Request.QueryString["file"];
                    // A save with no file name creates one under the fixed folder and returns it
                    // as script that sets sFile, so later saves from the same page reuse that
                    // name.
                    if (sFile == null) sFileData = "sFile='" + System.Web.HttpUtility.UrlEncode(sFile = @"fixed\" + Guid.NewGuid() + ".doc") + "';";
                    // The editor posts one file. Files[0] throws when the post carries none, and
                    // the catch reports that as an error# line.
                    System.Web.HttpPostedFile postedFile = System.Web.HttpContext.Current.Request.Files[0];
                    postedFile.SaveAs(filePathOf(sFilePath, sFile));
                    if (Request.QueryString["field"] != null)//Addon
                    {
                        string sFileName = "wordEditor.doc"; if (Request.QueryString["name"] != null) sFileName = Request.QueryString["name"] + ".doc";
                        // Builds script that replaces the opener field's HTML with a file.aspx
                        // download link for the saved file, plus its size in kilobytes, computed
                        // by integer division plus one; e.g. 2048 bytes shows (3k).
                        sFileData += "opener.document.getElementById('" + System.Web.HttpUtility.JavaScriptStringEncode(Request.QueryString["field"]) + "').innerHTML=\"<a href='../view/file.aspx?attachment=1&name=" + System.Web.HttpUtility.UrlEncode(sFileName) + "&contentType=" + System.Web.HttpUtility.UrlEncode(postedFile.ContentType) + "&file=" + System.Web.HttpUtility.UrlEncode(sFile) + "' target=_blank><img src='../images/doc.gif' border=0> " + System.Web.HttpUtility.JavaScriptStringEncode(System.Web.HttpUtility.HtmlEncode(sFileName)) + "</a> (" + (postedFile.ContentLength / 1024 + 1) + "k) \";";
                    }
                    // The editor page evals the reply only if it starts with sFile or opener. An
                    // empty reply makes it show its third prompt, and any other text is alerted.
                    Response.Write(sFileData);
                }
                else if (Request.QueryString["load"] != null)
                {
                    string sFilePath = (string)Application["system.files.path"];
                    if (Request.QueryString["file"] != null)
                    {
                        string sFile = filePathOf(sFilePath, Request.QueryString["file"]); 
                        // An existing file wins. Otherwise a named template is sent, and if there
                        // is neither, nothing is sent.
                        if (System.IO.File.Exists(sFile)) Response.TransmitFile(sFile);
                        else if (Request.QueryString["template"] != null) Response.TransmitFile(filePathOf(sFilePath, Request.QueryString["template"]));
                    }
                    else if (Request.QueryString["template"] != null) Response.TransmitFile(filePathOf(sFilePath, Request.QueryString["template"]));
                    else Response.TransmitFile(sFilePath + "template.doc");
                }
                else
                {
                    // When only a field is given, the page script reads the current file from the
                    // opener field's link, taking the text after "file=" up to the next quote, so
                    // reopening edits the same file.
                    string sOnLoad = "var sFile;"; if (Request.QueryString["file"] == null && Request.QueryString["field"] != null)
                        sOnLoad = sOnLoad + "var eField=opener.document.getElementById('" + System.Web.HttpUtility.JavaScriptStringEncode(Request.QueryString["field"]) + "');if(!eField) alert('error# " + System.Web.HttpUtility.JavaScriptStringEncode(Request.QueryString["field"]) + " : no field found on opener');var sFieldValue=eField.innerHTML;var nPos=sFieldValue.indexOf('file=');if(nPos>0){var nPos2=sFieldValue.indexOf('\\'',nPos);if(nPos2<0) nPos2=sFieldValue.indexOf('\"',nPos);if(nPos2>0) sFile=sFieldValue.substring(nPos+5, nPos2);}";
                    string sSaveFileName = Request.QueryString["name"] != null ? Request.QueryString["name"] : Request.QueryString["field"];
                    // onAction 0 closes the window, and a closed opener shows the first prompt.
                    // Otherwise the control saves a copy to a fixed local folder and uploads that
                    // copy with save=1. The action buttons come from $translate using the
                    // actionName query value.
                    Response.Write("<html><head><title>" + System.Web.HttpUtility.HtmlEncode(sSaveFileName) + " - wordEditor</title><script language=javaScript>document.write(\"<script type='text/javascript' src='../common/view\"+opener._sLang+\".js'><\\/script>\");</script><script type='text/javascript' src='../common/view.js'></script></head><body leftMargin=0 topMargin=0 scroll=no oncontextmenu='return false;'><table border=0 cellPadding=0 cellSpacing=0 style='width:100%;height:100%;table-layout:fixed;'><col><col width=150px><tr valign=top><td><object classid='clsid:00460182-9E5E-11D5-B7C8-B8269041DD57' codebase='../bin/dsoframer.ocx' width='100%' height='100%' id='webOffice1' style='top: 0px; left: 0px'><param name='BorderStyle' value='0' /><param name='Titlebar' value='0' /><param name='Toolbars' value='1' /><param name='Menubar' value='0' /></object><script language=javascript for=webOffice1 event=NotifyCtrlReady>webOffice1.Open(location.href+'&load=1'+(sFile?'&file='+sFile:''),false,'Word.Document');webOffice1.SetTrackRevisions(0);</script></td><td><script language=javaScript>function onAction(nActionId,sPropmt1,sPropmt2,sPropmt3){if(nActionId==0){window.close();return;}if(opener.closed){alert(sPropmt1);return;}try{webOffice1.ActiveDocument.SaveAs('c:\\\\webOffice\\\\temp-" + System.Web.HttpUtility.JavaScriptStringEncode(sSaveFileName) + ".doc');}catch(e){alert(e.message+'\\nPlease check c:\\\\webOffice existed and allowed to access');return;}webOffice1.HttpInit();webOffice1.HttpAddPostFile('file1','c:\\\\webOffice\\\\temp-" + System.Web.HttpUtility.JavaScriptStringEncode(sSaveFileName) + ".doc');var s=webOffice1.HttpPost(location.href+'&save=1'+(sFile?'&file='+sFile:''));if(s.indexOf('sFile')==0||s.indexOf('opener')==0){eval(s);alert(sPropmt2);}else if(s.length>0) alert(s);else alert(sPropmt3);}" + sOnLoad + "document.write($translate('wordEditorActions','" + System.Web.HttpUtility.JavaScriptStringEncode(Request.QueryString["actionName"]) + "'));</script></td></tr></table></body></html>");
                }
            }
            catch (System.Exception error) { Response.Write("error# " + error.Message); }
        }

        private static string filePathOf(string sFilePath, string sFile)
        {
            // A null or empty base falls back to the current directory.
            string sBase = System.IO.Path.GetFullPath(string.IsNullOrEmpty(sFilePath) ? "." : sFilePath);
            string sFull = System.IO.Path.GetFullPath((sFilePath ?? "") + sFile);
            // Both paths are compared after full resolution, so ".." segments that climb out of
            // the base throw UnauthorizedAccessException, which Page_Load's catch writes as an
            // error# message.
            if (!sFull.StartsWith(sBase, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("invalid file: " + sFile);
            return sFull;
        }
    }
}
