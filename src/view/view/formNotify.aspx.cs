/*
 * Shows a workflow notification step and handles its async follow-up. Without an action, the page
 * runs the workflow's input step for the context and shows the returned message with a loading
 * image. It then schedules workflowAction after the returned timeout. With an action, it submits
 * input for that context and replies with the next page's address. That address is the context's
 * own onInput result followed by ".aspx?context=" and the name.
 */
using comvcLib;
namespace view.view
{
    public partial class formNotify : System.Web.UI.Page
    {
        protected void Page_Load(object sender, System.EventArgs e)
        {
            Response.Expires = -1; Response.Buffer = true;

            string sAction = Request.QueryString["action"]; int nContext = System.Convert.ToInt32(Request.QueryString["context"]);
            if (sAction == null)
            {
                // Without a workflow in the session, the user is sent to login and nothing else is
                // written.
                Icolloa_workflow workflow = (Icolloa_workflow)Session["workflow"]; if (workflow == null) { Global.colloaLogin(Application, Session, null, Response); return; }
                try
                {
                    Response.Write(((string)Session["system.form.head"]).Replace("[!name]", Server.HtmlEncode(Server.UrlDecode(Request.QueryString["name"]))));
                    object message = System.Type.Missing, timeout = System.Type.Missing, outputKeepResponseProcess = System.Reflection.Missing.Value, keepSubContext = System.Reflection.Missing.Value, outputReset = System.Reflection.Missing.Value;
                    workflow.onInput(nContext, ref message, ref timeout, ref outputKeepResponseProcess, ref keepSubContext, ref outputReset);
                    Response.Write("<br><br><p align=center><img src='../images/loading.gif' style='vertical-align:middle'> " + message + "</p>");
                    // A timeout left as Missing falls back to 1500 milliseconds. A returned value
                    // is written as it is.
                    Response.Write("<script language=javaScript>setTimeout(\"workflowAction('',1,0);\", " + (timeout == System.Type.Missing ? "1500" : timeout) + ");formOnLoad();</script>");
                    Response.Write(Session["system.form.foot"]);
                }
                catch (System.Exception error)
                {
                    // Clear discards the partly written page, so the error appears in a fresh head
                    // and foot.
                    Response.Clear();
                    Response.Write(((string)Session["system.form.head"]).Replace("[!name]", "Error"));
                    Response.Write(((string)Application["system.ui.error"]).Replace("[!error]", error.Message));
                    Response.Write(Session["system.form.foot"]);
                }
                workflow = null;
            }
            else //async
            {
                // Async replies are plain text, so a missing workflow gives a short message
                // instead of a login page.
                Icolloa_workflow workflow = (Icolloa_workflow)Session["workflow"]; if (workflow == null) { Response.Write("invalid session"); return; }
                try
                {
                    workflow.submitInput(nContext, 1);
                    object message = System.Reflection.Missing.Value, timeout = System.Reflection.Missing.Value, outputKeepResponseProcess = System.Reflection.Missing.Value, keepSubContext = System.Reflection.Missing.Value, outputReset = System.Reflection.Missing.Value;
                    // e.g. a result of "form" for context 3 gives "form.aspx?context=3&name=...".
                    Response.Write(workflow[nContext].onInput(ref message, ref timeout, ref outputKeepResponseProcess, ref keepSubContext, ref outputReset) + ".aspx?context=" + nContext + "&name=" + Server.UrlEncode(Request.QueryString["name"]));
                }
                catch (System.Exception error) { Response.Write(error.Message); }
                workflow = null;
            }
        }
    }
}
