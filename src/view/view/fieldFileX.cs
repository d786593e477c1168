/*
 * Saves the files uploaded with a request into a year\month folder under the configured files
 * path, giving each a new GUID-based name. It answers with one JavaScript call to
 * parent.onFieldFileUploaded per saved file. A request without a logged-in session is accepted
 * only if the referrer host appears in system.webService.rightX, and a logged-in request under a
 * /trial path is refused. Any error replaces the whole script output with "error# " and the
 * message, although files saved before the error stay on disk.
 */
using System;
using System.Web;
using System.IO;


namespace view.view
{
    public class fieldFileX : System.Web.IHttpHandler, System.Web.SessionState.IReadOnlySessionState, System.Web.SessionState.IRequiresSessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.Expires = -1;
            context.Response.ContentType = "text/plain";

            colloaLib.Icolloa_session melrovelSession = (colloaLib.Icolloa_session)context.Session["colloa"];
            if (melrovelSession == null || melrovelSession.sid <= 0)
            {
                // With no referrer the host is empty, so the list is searched for ",,".
                string host = context.Request.UrlReferrer != null ? context.Request.UrlReferrer.Host : "";
                if (((string)context.Application["system.webService.rightX"]).IndexOf("," + host + ",") < 0)
                {
                    context.Response.Write("error# invalid session and no right on " + host);
                    return;
                }
            }
            else if(context.Request.Path.IndexOf("/trial") >= 0)
            {
                context.Response.Write("error# not allowed in case of trial");
                return;
            }
            melrovelSession = null;

            string extensionPrevented = (string)context.Application["system.files.extensionPrevented"];
            string path = (string)context.Application["system.files.path"];

            // The month is not zero-padded, so month 3 of year Y gives "Y\3\". The configured path
            // must end with a separator for the concatenation to form a folder path.
            string subPath = DateTime.Now.Year + "\\" + DateTime.Now.Month + "\\";
            if (!Directory.Exists(path + subPath))
                Directory.CreateDirectory(path + subPath);

            string prefix = "";
            if (context.Request.QueryString["prefix"] != null)
                prefix = context.Request.QueryString["prefix"];

            String scriptOut = "";
            System.Web.HttpFileCollection files = System.Web.HttpContext.Current.Request.Files;
            try
            {
                // A prefix containing a path separator or a drive colon is refused before any file
                // is saved.
                if (prefix.IndexOfAny(new char[] { '/', '\\', ':' }) >= 0)
                    throw new Exception("invalid prefix");
                for (int i = 0; i < files.Count; i++)
                {
                    System.Web.HttpPostedFile file = files[i];
                    // GetFileName drops any client-side folder part. Empty file inputs produce an
                    // empty name and are skipped.
                    String fileName = Path.GetFileName(file.FileName);
                    if (fileName != "")
                    {
                        String ext = Path.GetExtension(fileName);
                        // The blocked list is matched as lower-case extensions with a trailing
                        // comma: ".EXE" becomes ".exe,", which is found in ".exe,.bat,". Files
                        // without an extension are never blocked.
                        if (ext.Length > 0 && extensionPrevented.Length > 0 && extensionPrevented.IndexOf(ext.ToLower() + ",") >= 0)
                            throw new Exception("not allowed of " + ext + " file");

                        // The stored name is the prefix, then the GUID, then the original
                        // extension, for example "a_" + guid + ".pdf".
                        String toName = prefix + System.Guid.NewGuid() + ext;
                        file.SaveAs(path + subPath + toName);

                        // The arguments are the field name, content type, original file name,
                        // extension without its dot, stored path relative to the files path, and
                        // size in bytes. Each string is passed through JavaScriptStringEncode.
                        scriptOut += ("parent.onFieldFileUploaded(\"" + HttpUtility.JavaScriptStringEncode(context.Request.QueryString["field"]) + "\", \"" + HttpUtility.JavaScriptStringEncode(file.ContentType) + "\", \"" + HttpUtility.JavaScriptStringEncode(fileName) + "\", \"" + HttpUtility.JavaScriptStringEncode(ext.Length > 0 ? ext.Substring(1) : ext) + "\", \"" + HttpUtility.JavaScriptStringEncode(subPath + toName) + "\", " + file.ContentLength + ");");
                    }
                    file = null;
                }
            }
            catch (Exception eX)
            {
                // An error discards the calls already built for files saved earlier in the loop.
                scriptOut = "error# " + eX.Message;
            }
            context.Response.Write(scriptOut);
            files = null;
        }

        public bool IsReusable
        {
            get
            {
                // The handler keeps no fields, so it can be reused.
                return true;
            }
        }
    }
}
