/*
 * Streams a stored file to the browser for a live engine session. The session must exist and have
 * a positive sid, and is then released. The requested name is resolved under the application's
 * files path by wordEditor.resolvePath. Any failure, a missing file included, is written back as
 * an error# line in place of the file.
 */
using System;
using System.Web;
using System.Web.SessionState;
using colloaLib;

namespace view.mvc
{
    /// <summary>
    /// Sends a file of the files folder, named by file (with the \ separators the upload pages
    /// write), as contentType; as an attachment named name when attachment=1.
    /// </summary>
    public class @file : IHttpHandler, IReadOnlySessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            Icolloa_session session = (Icolloa_session)context.Session["colloa"];
            if (session == null || session.sid <= 0)
            {
                context.Response.Write("error# invalid session");
                return;
            }
            // Only the sid check needs the session, so the reference is dropped before the file
            // work starts.
            session = null;

            try
            {
                string sFile = wordEditor.resolvePath((string)context.Application["system.files.path"], context.Request.QueryString["file"]);
                if (!System.IO.File.Exists(sFile))
                    throw new System.IO.FileNotFoundException("invalid file");
                context.Response.ContentType = context.Request.QueryString["contentType"];
                if (context.Request.QueryString["attachment"] == "1")
                    context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + context.Request.QueryString["name"] + "\"");
                context.Response.TransmitFile(sFile);
            }
            catch (Exception error)
            {
                context.Response.Write("error# " + error.Message);
            }
        }

        /// <summary>
        /// true lets ASP.NET reuse one instance; the handler keeps no fields between requests.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }
    }
}
