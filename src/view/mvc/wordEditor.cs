/*
 * Serves a browser Word editor built on an embedded ActiveX office control, plus the load and save
 * requests that control sends back to the same URL. With no save or load flag, the handler writes
 * the editor page. The control then fetches the document with &load=1 and uploads its edited copy
 * with &save=1, adding the file parameter when a name is known. A save stores the upload under the
 * application files path and replies with JavaScript, which the page evaluates to remember a newly
 * generated file name and to update a link in the opener. Every file name read from the query
 * string passes through resolvePath before any disk access.
 */
namespace view.mvc
{
    public class wordEditor: System.Web.IHttpHandler, System.Web.SessionState.IReadOnlySessionState
    {
        public void ProcessRequest(System.Web.HttpContext context)
        {
            colloaLib.Icolloa_session session = (colloaLib.Icolloa_session)context.Session["colloa"];
            // A missing session or a sid of zero or less counts as not logged in. Login is
            // attempted with a null request, and the handler returns whatever the result.
            if(session == null || session.sid <= 0)
            {
                context.Response.Expires = -1;
                Global.colloaLogin(context.Application, context.Session, null, context.Response);
                return;
            }
            try
            {
                if(context.Request.QueryString["save"] != null)
                {
                    string sJavaScript = "";
                    string sFilesPath = (string)context.Application["system.files.path"];
                    string sFile = context.Request.QueryString["file"];
                    // A new document gets a GUID name under fixed\, and the reply starts with
                    // sFile='…' so that later saves from the same page overwrite this file.
                    if(sFile == null)
                    {
                        sFile = @"fixed\" + System.Guid.NewGuid() + ".doc";
                        sJavaScript += "sFile='" + System.Web.HttpUtility.UrlEncode(sFile) + "';";
                    }
                    // The control posts exactly one file. If there is none, indexing throws and
                    // the catch writes "error# …".
                    System.Web.HttpPostedFile file = System.Web.HttpContext.Current.Request.Files[0];
                    file.SaveAs(resolvePath(sFilesPath, sFile));
                    if(context.Request.QueryString["field"] != null)
                    {
                        string sName = "wordEditor.doc";
                        if(context.Request.QueryString["name"] != null) sName = context.Request.QueryString["name"] + ".doc";
                        // The size shown is ContentLength/1024+1 in integer math, so 1500 bytes
                        // shows as 2k and an empty file as 1k.
                        sJavaScript += "opener.document.getElementById('" + System.Web.HttpUtility.JavaScriptStringEncode(context.Request.QueryString["field"]) + @"').innerHTML=""<a href='../mvc/file?attachment=1&name=" + System.Web.HttpUtility.UrlEncode(sName) + @"&contentType=" + System.Web.HttpUtility.UrlEncode(file.ContentType) + "&file=" + System.Web.HttpUtility.UrlEncode(sFile) + @"' target=_blank><img src='../images/doc.gif' border=0> " + System.Web.HttpUtility.JavaScriptStringEncode(System.Web.HttpUtility.HtmlEncode(sName)) + "</a> (" + (file.ContentLength / 1024 + 1) + @"k) "";";
                    }
                    context.Response.Write(sJavaScript);
                    return;
                }
                if(context.Request.QueryString["load"] != null)
                {
                    string sFilesPath = (string)context.Application["system.files.path"];
                    if(context.Request.QueryString["file"] != null)
                    {
                        string sFile = resolvePath(sFilesPath, context.Request.QueryString["file"]);
                        // Load order with a file parameter: the existing file, otherwise the
                        // template parameter, otherwise an empty response. Without a file
                        // parameter: the template parameter, otherwise template.doc in the files
                        // root.
                        if(System.IO.File.Exists(sFile))
                        {
                            context.Response.TransmitFile(sFile);
                            return;
                        }
                        if(context.Request.QueryString["template"] != null)
                        {
                            context.Response.TransmitFile(resolvePath(sFilesPath, context.Request.QueryString["template"]));
                            return;
                        }
                        return;
                    }
                    if(context.Request.QueryString["template"] != null)
                    {
                        context.Response.TransmitFile(resolvePath(sFilesPath, context.Request.QueryString["template"]));
                        return;
                    }
                    context.Response.TransmitFile(sFilesPath + @"template.doc");
                    return;
                }
                string sActions = "var sFile;";
                // The script reads the opener field's HTML and takes the text after "file=" up to
                // the next single or double quote. Re-editing a field therefore reuses its saved
                // file. A match at position 0 is ignored because the test is nPos>0.
                if(context.Request.QueryString["file"] == null && context.Request.QueryString["field"] != null)
                {
                    sActions += @"var eField=opener.document.getElementById('" + System.Web.HttpUtility.JavaScriptStringEncode(context.Request.QueryString["field"]) + @"');if(!eField) alert('error# " + System.Web.HttpUtility.JavaScriptStringEncode(context.Request.QueryString["field"]) + @" : no field found on opener');var sFieldValue=eField.innerHTML;var nPos=sFieldValue.indexOf('file=');if(nPos>0){var nPos2=sFieldValue.indexOf('\'',nPos);if(nPos2<0) nPos2=sFieldValue.indexOf('""',nPos);if(nPos2>0) sFile=sFieldValue.substring(nPos+5, nPos2);}";
                }
                // This name sets the page title and the temporary file name on the client, falling
                // back to the field id.
                string sRtfName = context.Request.QueryString["name"] != null ? context.Request.QueryString["name"] : context.Request.QueryString["field"];
                // onAction: action 0 closes the window. A closed opener shows prompt 1. Otherwise
                // the document is saved to c:\webOffice and posted with &save=1. A reply starting
                // with sFile or opener is evaluated before prompt 2 is shown. Any other non-empty
                // reply is alerted, and an empty reply shows prompt 3.
                context.Response.Write(@"<html><head><title>" + System.Web.HttpUtility.HtmlEncode(sRtfName) + @" - wordEditor</title><script language=javaScript>document.write(""<script type='text/javascript' src='../common/view""+opener._sLang+"".js'><\/script>"");</script><script type='text/javascript' src='../common/view.js'></script></head><body leftMargin=0 topMargin=0 scroll=no oncontextmenu='return false;'><table border=0 cellPadding=0 cellSpacing=0 style='width:100%;height:100%;table-layout:fixed;'><col><col width=150px><tr valign=top><td><object classid='clsid:00460182-9E5E-11D5-B7C8-B8269041DD57' codebase='../bin/dsoframer.ocx' width='100%' height='100%' id='webOffice1' style='top: 0px; left: 0px'><param name='BorderStyle' value='0' /><param name='Titlebar' value='0' /><param name='Toolbars' value='1' /><param name='Menubar' value='0' /></object><script language=javascript for=webOffice1 event=NotifyCtrlReady>webOffice1.Open(location.href+'&load=1'+(sFile?'&file='+sFile:''),false,'Word.Document');webOffice1.SetTrackRevisions(0);</script></td><td><script language=javaScript>function onAction(nActionId,sPropmt1,sPropmt2,sPropmt3){if(nActionId==0){window.close();return;}if(opener.closed){alert(sPropmt1);return;}try{webOffice1.ActiveDocument.SaveAs('c:\\webOffice\\temp-" + System.Web.HttpUtility.JavaScriptStringEncode(sRtfName) + @".doc');}catch(e){alert(e.message+'\nPlease check c:\\webOffice existed and allowed to access');return;}webOffice1.HttpInit();webOffice1.HttpAddPostFile('file1','c:\\webOffice\\temp-" + System.Web.HttpUtility.JavaScriptStringEncode(sRtfName) + @".doc');var s=webOffice1.HttpPost(location.href+'&save=1'+(sFile?'&file='+sFile:''));if(s.indexOf('sFile')==0||s.indexOf('opener')==0){eval(s);alert(sPropmt2);}else if(s.length>0) alert(s);else alert(sPropmt3);}" + sActions + @"document.write($translate('wordEditorActions','" + System.Web.HttpUtility.JavaScriptStringEncode(context.Request.QueryString["actionName"]) + "'));</script></td></tr></table></body></html>");
            }
            catch(System.Exception eError)
            {
                // Plain-text errors do not start with sFile or opener, so onAction alerts them
                // rather than evaluating them.
                context.Response.Write("error# " + eError.Message);
            }
        }

        /// <summary>
        /// Appending "_" makes GetDirectoryName return the base directory itself: base D:\files\
        /// gives D:\files\_, then root D:\files, then D:\files\ once the separator is added. The
        /// trailing separator stops a sibling such as D:\filesX from matching. sName is joined to
        /// sBase and normalized, so fixed\a.doc becomes D:\files\fixed\a.doc and passes. A name
        /// like ..\x.doc resolves outside the root, fails the case-insensitive prefix test, and
        /// throws UnauthorizedAccessException.
        /// </summary>
        internal static string resolvePath(string sBase, string sName)
        {
            string sRoot = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(sBase + "_"));
            if(!sRoot.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())) sRoot += System.IO.Path.DirectorySeparatorChar;
            string sPath = System.IO.Path.GetFullPath(sBase + sName);
            if(!sPath.StartsWith(sRoot, System.StringComparison.OrdinalIgnoreCase)) throw new System.UnauthorizedAccessException("invalid file");
            return sPath;
        }

        /// <summary>
        /// No per-request state is stored on the instance, so reuse is allowed.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }
    }
}
