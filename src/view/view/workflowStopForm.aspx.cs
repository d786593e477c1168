/*
 * Shows the final form of a workflow context and then stops that context. The workflow's input
 * step fills sForm and sActions. If both come back, the page shows the form, a hidden form that
 * posts to workflow.aspx with the context's full request, and the action buttons. If only a form
 * comes back, it is written as it is. Requests that carry an action query value get an empty page.
 */
using System;
using comvcLib;

namespace view.view
{
    public partial class workflowStopForm : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Expires = -1; Response.Buffer = true;

            string sAction = Request.QueryString["action"];
            if (sAction == null)//sync
            {
                // Missing marks "not returned", and the string type checks below test for it.
                object sForm = Type.Missing, sActions = Type.Missing;
                Icolloa_workflow workflow = (Icolloa_workflow)Session["workflow"]; if (workflow == null) { Global.colloaLogin(Application, Session, null, Response); return; }

                Response.Write(((string)Session["system.form.head"]).Replace("[!name]", Server.HtmlEncode(Server.UrlDecode(Request.QueryString["name"]))));

                try
                {
                    int nContext = Convert.ToInt32(Request.QueryString["context"]);
                    object outputKeepResponseProcess = System.Reflection.Missing.Value, keepSubContext = System.Reflection.Missing.Value, yConext = System.Reflection.Missing.Value;
                    workflow.onInput(nContext, ref sForm, ref sActions, ref outputKeepResponseProcess, ref keepSubContext, ref yConext);
                    if (sActions.GetType() == typeof(string))
                    {
                        if (sForm.GetType() == typeof(string))
                        {
                            // Returning false from onsubmit keeps the shown form from posting. The
                            // second form carries viewState to workflow.aspx.
                            Response.Write("<form onsubmit='return false;'>" + sForm + "</form>");
                            Icolloa_context_wrapper cw = workflow[nContext];
                            Response.Write(@"<form action='workflow.aspx?" + cw.fullRequest + "' method='post'><input type=hidden id=viewState name=viewState></form>");
                            cw = null;
                        }
                        Response.Write("<script language=javaScript>workflowActionsShow('"); Response.Write(sActions); Response.Write("');formOnLoad();</script><br>");
                    }
                    else if (sForm.GetType()==typeof(string)) Response.Write(sForm);

                    // stop runs only after rendering succeeds. It is skipped when onInput or
                    // rendering throws.
                    workflow.stop(nContext);
                }
                catch (System.Exception error) { Response.Write(((string)Application["system.ui.error"]).Replace("[!error]", error.Message)); }
                // The foot is written even after an error, so the page is always closed.
                Response.Write(Session["system.form.foot"]);
                workflow = null;
            }
        }
    }
}
