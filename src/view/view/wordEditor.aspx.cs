/*
 * Serves an in-browser document editor in three modes chosen by the query string, each needing a
 * session with a positive sid. With neither save nor load it writes the editor page, whose script
 * opens the document by calling this page back with load=1 and saves by posting the edited file
 * back with save=1. Load mode streams the stored document, a template or the default template.doc;
 * save mode stores the upload and answers with script text for the editor to run. All stored names
 * are resolved under the application's data\files folder through resolveFilePath.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using colloaLib;

namespace view.view
{
    public class wordEditor : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Icolloa_session session = (Icolloa_session)Session["colloa"];
            if (session == null || session.sid <= 0)
            {
                Response.Expires = -1;
                Response.Write(Application["system.ui.invalidSession"]);
                return;
            }
            
            try
            {
                // Save mode answers with JavaScript text, not HTML; the editor evaluates it only
                // when it begins with sFile or opener, and shows any other non-empty text as an
                // alert.
                if (Request.QueryString["save"] != null)
                {
                    //save
                    string sJs = "";
                    
                    string sFilePath = ((Icolloa_application)Application["colloaApplication"]).path + "data\\files\\";
                    
                    string sFile = Request.QueryString["file"];
                    // A first save has no file yet, so a GUID-named .doc under fixed\ is created
                    // and returned as sFile='...'; the client stores that in sFile and later saves
                    // from the same window send it back and overwrite the same file.
                    if (sFile == null)
                    {
                        sFile = "fixed\\" + Guid.NewGuid() + ".doc";
                        sJs += "sFile='" + HttpUtility.UrlEncode(sFile) + "';";
                    }
                    
                    // Only the first posted file is stored; the editor script posts it under the
                    // name file1.
                    HttpPostedFile myfile = System.Web.HttpContext.Current.Request.Files[0];
                    myfile.SaveAs(resolveFilePath(sFilePath, sFile));
                    
                    if (Request.QueryString["field"] != null)
                    {
                        string sName = "wordEditor.doc";
                        if (Request.QueryString["name"] != null)
                            sName = Request.QueryString["name"] + ".doc";
                        
                        // The opener's field element is replaced by a download link to file.aspx
                        // for the stored file; size is whole KB plus one, e.g. 1500 bytes gives
                        // 1500/1024+1 = 2k and 2048 bytes gives 3k.
                        sJs += "opener.document.getElementById('" + HttpUtility.JavaScriptStringEncode(Request.QueryString["field"]) + "').innerHTML=\"" + "<a href='../view/file.aspx?attachment=1&name=" + HttpUtility.UrlEncode(sName) + "&contentType="
                            + HttpUtility.UrlEncode(myfile.ContentType) + "&file=" + HttpUtility.UrlEncode(sFile) + "' target=_blank><img src='../images/fileExt/doc.gif' border=0> " + HttpUtility.JavaScriptStringEncode(HttpUtility.HtmlEncode(sName)) + "</a> (" + (myfile.ContentLength / 1024 + 1) + "k) \";";
                    }
                    
                    Response.Write(sJs);
                }
                else if (Request.QueryString["load"] != null)
                {
                    string sFilePath = ((Icolloa_application)Application["colloaApplication"]).path + "data\\files\\";
                    
                    // A requested file that does not exist yet falls back to the template
                    // parameter; if none is given, nothing is transmitted and the response stays
                    // empty.
                    if (Request.QueryString["file"] != null)
                    {
                        string sFile = resolveFilePath(sFilePath, Request.QueryString["file"]);
                        if (System.IO.File.Exists(sFile))
                            Response.TransmitFile(sFile);
                        else if (Request.QueryString["template"] != null)
                            Response.TransmitFile(resolveFilePath(sFilePath, Request.QueryString["template"]));
                    }
                    else if (Request.QueryString["template"] != null)
                        Response.TransmitFile(resolveFilePath(sFilePath, Request.QueryString["template"]));
                    else
                        Response.TransmitFile(sFilePath + "template.doc");
                }
                else
                {
                	string sInit = "var sFile;";
					
					// When editing a field without a file parameter, the client takes the file
					// value from the opener field's existing link, the text after 'file=' up to
					// the next single or double quote, so the editor reopens the document already
					// attached.
					if(Request.QueryString["file"] == null && Request.QueryString["field"] != null)	//edit
					        	sInit += "var sFieldValue=opener.document.getElementById('"+HttpUtility.JavaScriptStringEncode(Request.QueryString["field"]) +"').innerHTML;var nPos=sFieldValue.indexOf('file=');if(nPos>0){var nPos2=sFieldValue.indexOf('\\'',nPos);if(nPos2<0) nPos2=sFieldValue.indexOf('\"',nPos);if(nPos2>0) sFile=sFieldValue.substring(nPos+5, nPos2);}";
					
                    // The control's ready event opens the document through load mode. onAction
                    // closes on action 0, stops if the opener is gone, saves to a fixed local path
                    // because the upload call posts from a disk file, then posts to save mode; the
                    // three prompt strings are supplied by the caller.
                    Response.Write("<html><head><title>"+HttpUtility.HtmlEncode(Request.QueryString["name"]!=null ? Request.QueryString["name"] : Request.QueryString["field"])+" - wordEditor</title><script language=javaScript>document.write(\"<script type='text/javascript' src='../common/view\"+opener._sLang+\".js'><\\/script>\");</script></head><body leftMargin=0 topMargin=0 scroll=no oncontextmenu='return false;'><table border=0 cellPadding=0 cellSpacing=0 style='width:100%;height:100%;table-layout:fixed;'><col><col width=100px><tr valign=top><td><object classid='clsid:00460182-9E5E-11D5-B7C8-B8269041DD57' codebase='../bin/dsoframer.ocx' width='100%' height='100%' id='webOffice1' style='top: 0px; left: 0px'><param name='BorderStyle' value='0' /><param name='Titlebar' value='0' /><param name='Toolbars' value='1' /><param name='Menubar' value='0' /></object><script language=javascript for=webOffice1 event=NotifyCtrlReady>webOffice1.Open(location.href+'&load=1'"
                        + "+(sFile?'&file='+sFile:''),false,'Word.Document');webOffice1.SetTrackRevisions(0)"
                        + ";</script>"
                        + "</td><td>"
                        + "<script language=javaScript>"
                        + "function onAction(nActionId,sPropmt1,sPropmt2,sPropmt3)"
                        + "{"
                        + "if(nActionId==0){window.close();return;}"
                        + "if(opener.closed){alert(sPropmt1);return;}"
                        + "try{webOffice1.ActiveDocument.SaveAs('c:\\\\webOffice\\\\webOffice1.doc');}catch(e){alert(e.message+'\\nPlease check c:\\webOffice existed and allowed to access');return;}"
                        + "webOffice1.HttpInit();"
                        + "webOffice1.HttpAddPostFile('file1','c:\\\\webOffice\\\\webOffice1.doc');"
                        + "var s=webOffice1.HttpPost(location.href+'&save=1'"
                        + "+(sFile?'&file='+sFile:''));"
                        + "if(s.indexOf('sFile')==0||s.indexOf('opener')==0){eval(s);alert(sPropmt2);}else if(s.length>0) alert(s);else alert(sPropmt3);}"
                        + sInit
                        + "document.write(translate['wordEditorActions']);"
                        + "</script>"
                        + "</td></tr></table></body></html>");
                }
            }
            catch (Exception error)
            {
                Response.Write("error# " + error.Message);	
            }
        }
        
        /// <summary>
        /// Appends sRelative to the full form of sBase and normalizes the result; it throws
        /// ArgumentException when that does not start with the full base, compared ignoring case.
        /// sBase needs its trailing separator because plain concatenation is used, e.g. base
        /// C:\app\data\files\ with ..\x.doc resolves to C:\app\data\x.doc and is rejected.
        /// </summary>
        private static string resolveFilePath(string sBase, string sRelative)
        {
            string sFullBase = System.IO.Path.GetFullPath(sBase);
            string sFull = System.IO.Path.GetFullPath(sFullBase + sRelative);
            if (!sFull.StartsWith(sFullBase, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("invalid file: " + sRelative);
            return sFull;
        }
    }
}
