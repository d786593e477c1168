/*
 * Renders the input form for one workflow context in a batch window, using the workflow object
 * from session. Without an action parameter it calls onInput for the context, which fills notice,
 * form, actions and formInputUrl by reference, and then stops the context. When an action is
 * given, or anything throws, the page writes a script closing the top window instead. All output
 * sits between the session's form head and foot templates.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using comvcLib;

namespace view.view
{
    public class workflowFormBatch : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Expires = -1;
            
            Icolloa_workflow workflow = (Icolloa_workflow)Session["workflow"];
            
            if (workflow == null)
            {
                Response.Write(Application["system.ui.invalidSession"]);
                return;
            }
            
            Response.Write(Session["system.form.head"]);
            
            string action = Request.QueryString["action"];
            if (action == null)
            {
                // Type.Missing marks a value as not supplied; after onInput only values that come
                // back as strings are rendered.
                object notice = System.Type.Missing;
                object form = System.Type.Missing;
                object actions = System.Type.Missing;
                object formInputUrl = System.Type.Missing;
                
                try
                {
                    int context = Convert.ToInt32(Request.QueryString["context"]);
                    
                    object actionNames = System.Type.Missing;
                    
                    workflow.onInput(context, ref notice, ref form, ref actions, ref actionNames, ref formInputUrl);
                    if (notice.GetType() == typeof(string))
                        Response.Write("<p><img src='../images/information.gif'> " + notice + "</p>");
                    
                    // With actions present, the form is wrapped in its own form element, followed
                    // by a hidden post form aimed at workflow.aspx with formInputUrl appended;
                    // then the action bar script and formOnLoad run. Without actions only the bare
                    // form markup is written.
                    if (actions.GetType() == typeof(string))
                    {
                        if (form.GetType() == typeof(string))
                        {
                            Response.Write("<form>" + form + "</form>");
                            
                            Response.Write("<form action='workflow.aspx?" + formInputUrl + "' method='post'><input type=hidden id=viewState name=viewState></form>");
                        }
                        
                        Response.Write("<script language=javaScript>workflowActionsShow('");
                        Response.Write(actions);
                        Response.Write("');formOnLoad();</script><br>");
                    }
                    else if (form.GetType() == typeof(string))
                        Response.Write(form);
                    
                    // Reached only after rendering succeeds; if onInput or the output throws, the
                    // catch closes the window without calling stop.
                    workflow.stop(context);
                }
                catch (Exception)
                {
                    Response.Write("<script language=javaScript>top.close();</script>");
                }
            }
            else    //ignore input form loaded by nav tabs
                Response.Write("<script language=javaScript>top.close();</script>");
            
            Response.Write(Session["system.form.foot"]);
        }
    }
}
