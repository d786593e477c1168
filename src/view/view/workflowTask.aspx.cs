/*
 * Starts a workflow task by its taskSid and redirects to the page of the new context. Without a
 * workflow in the ASP.NET session it tries Global.colloaLogin and continues only when that returns
 * true. startTask gets the whole query string and the posted viewState. The context wrapper's
 * onInput gives the page name, which gets ".aspx", the context id and the name. Failures render
 * the shared error page.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using comvcLib;

namespace view.view
{
    public partial class workflowTask : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Expires=-1;
            Response.Buffer = true;

            Icolloa_workflow workflow = (Icolloa_workflow)Session["workflow"];
            if(workflow == null) {
                if(Global.colloaLogin(Application,Session,Request,Response)) {
                    workflow = (Icolloa_workflow)Session["workflow"];
                }else
                    return;
            }

            int taskSid = Convert.ToInt32(Request.QueryString["taskSid"]);

            try {
                // The returned context id selects the wrapper and is passed to the next page as
                // its context parameter.
                int context = workflow.startTask(taskSid,Request.QueryString.ToString(),Request.Form["viewState"]);
                Icolloa_context_wrapper context_wrapper = workflow[context];
                Response.Redirect(context_wrapper.onInput()+".aspx?context="+context+"&name="+Request.QueryString["name"],false);
                context_wrapper = null;
            }catch(Exception ex) {
                Response.Write(((String)Session["system.form.head"]).Replace("[!name]","Error"));
                Response.Write(((String)Application["system.ui.error"]).Replace("[!error]",ex.Message));
                Response.Write(Session["system.form.foot"]);
            }
            workflow=null;
        }
    }
}
