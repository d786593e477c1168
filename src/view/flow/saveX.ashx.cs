/*
 * Saves workflow form input posted as a raw body. The body is decoded with the system default
 * encoding, URL-decoded and submitted to the session's workflow for the context in the query, and
 * then the workflow's input step runs. Replies are plain text: empty on success, or an error#
 * line.
 */
using System;
using System.Web;
using System.Web.SessionState;
using comvcLib;

namespace view.flow
{
    public class saveX : IHttpHandler, IReadOnlySessionState
    {

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain"; context.Response.Expires = -1;
            // Read-only session access is enough, since only the stored workflow object is read.
            Icolloa_workflow workflow = (Icolloa_workflow)context.Session["workflow"]; if (workflow == null) { context.Response.Write("error# invalid session"); return; }
            
            int nContext = System.Convert.ToInt32(context.Request.QueryString["context"]);
            try
            {
                byte[] byData = new byte[context.Request.InputStream.Length]; context.Request.InputStream.Read(byData, 0, byData.Length);
                string sPostValue = System.Text.Encoding.Default.GetString(byData);
                // The values 10 and "save" are passed as they stand to the workflow component.
                workflow.submitInput(nContext, 10, "save", HttpUtility.UrlDecode(sPostValue));
                object errorPropmt = System.Type.Missing, redirect = System.Reflection.Missing.Value, outputKeepResponseProcess = System.Reflection.Missing.Value, keepSubContext = System.Reflection.Missing.Value, outputReset = System.Reflection.Missing.Value;
                workflow.onInput(nContext, ref errorPropmt, ref redirect, ref outputKeepResponseProcess, ref keepSubContext, ref outputReset);
                // onInput reports an error by setting errorPropmt to a string. If it stays
                // Missing, nothing is written.
                if (errorPropmt.GetType()==typeof(string)) context.Response.Write("error# " + errorPropmt);
            }
            catch (System.Exception error) { context.Response.Write("error# " + error.Message); }
            workflow = null;
        }

        public bool IsReusable
        {
            get
            {
                return true;
            }
        }
    }
}
