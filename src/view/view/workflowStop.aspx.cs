/*
 * Ends a workflow step for the context in the query string and reports its outcome. With flag=1 it
 * only calls stop on the session workflow and ignores any error. Otherwise it writes the form head
 * with the name from the query string, and calls onInput to get an error, an answer and a result.
 * It then writes an error, answer or finished page from application templates, changing
 * windowClose() so that the close also says whether the parent should refresh. Finally it stops
 * the context and writes the form foot. A session without a workflow is sent to Global.colloaLogin
 * instead.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using couserLib;
using comvcLib;

namespace view.view
{
    public class workflowStop : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Expires = -1;
            Response.Buffer = true;
            if (Request.QueryString["flag"] == "1")
            {
                try
                {
                    Icolloa_workflow wf = (Icolloa_workflow)Session["workflow"];
                    // A missing workflow or a bad context throws here and the exception is
                    // swallowed, so a flag=1 request writes nothing.
                    wf.stop(System.Convert.ToInt32(Request.QueryString["context"]));
                    wf = null;
                }
                catch (Exception) { }
            }
            else
            {
                Icolloa_workflow wf = (Icolloa_workflow)Session["workflow"];
                if (wf == null)
                {
                    Global.colloaLogin(Application, Session, null, Response);
                    return;
                }
                // The name is URL-decoded and then HTML-encoded before it replaces [!name] in the
                // head template.
                Response.Write(((string)Session["system.form.head"]).Replace("[!name]", Server.HtmlEncode(Server.UrlDecode(Request.QueryString["name"]))));
                int context = System.Convert.ToInt32(Request.QueryString["context"]);
                try
                {
                    object errorMsg = System.Type.Missing;
                    object answerMsg = System.Type.Missing;
                    object msgResult = System.Type.Missing;
                    object extra1 = System.Reflection.Missing.Value;
                    object extra2 = System.Reflection.Missing.Value;

                    // A slot still holding Type.Missing after onInput is treated below as having
                    // no value.
                    wf.onInput(context, ref errorMsg, ref answerMsg, ref msgResult, ref extra1, ref extra2);
                    string refreshParent = "false";
                    // refreshParent becomes true only when lastAction(context, 1) is positive and
                    // a result other than 10 came back. A result of 10, or no result, leaves the
                    // parent page unrefreshed.
                    if (wf.lastAction(context, 1) > 0)
                    {
                        //It's closed after finished, parent page refresh forcedly
                        if (msgResult != System.Type.Missing && (int)msgResult != 10)
                        {
                            refreshParent = "true";
                        }
                    }
                    // Each template's windowClose() is replaced with windowClose(-1,true) or
                    // windowClose(-1,false).
                    string closeFunc = "windowClose(-1," + refreshParent + ")";
                    // The checks run in order: an error first, then an answer, then the finished
                    // state, and otherwise a bare close.
                    if (errorMsg != System.Type.Missing && errorMsg != System.Convert.DBNull)
                    {
                        //error string
                        Response.Write(((string)Application["system.ui.error"]).Replace("[!error]", errorMsg.ToString()).Replace("windowClose()", closeFunc));
                    }
                    else if (answerMsg != System.Type.Missing && answerMsg != System.Convert.DBNull)
                    {
                        // This answer sets the user's refresh profile flag and rebuilds the
                        // catalogue head and foot views stored in the session before reporting
                        // that the operation finished.
                        if ((string)answerMsg == "system.catalogue.refresh")
                        {
                            Icolloa_user user = (Icolloa_user)Session["user"];
                            user.set_profile("propery.refresh", "1");
                            user = null;
                            Icolloa_catalogue catalogue = (Icolloa_catalogue)Session["catalogue"];
                            object headName = System.Reflection.Missing.Value;
                            Session["system.catalogue.head"] = catalogue.getView(catalogue.getSidByName("system.catalogue.head", ref headName), "");
                            object footName = System.Reflection.Missing.Value;
                            Session["system.catalogue.foot"] = catalogue.getView(catalogue.getSidByName("system.catalogue.foot", ref footName), "");
                            catalogue = null;
                            Response.Write(((string)Application["system.ui.inform"]).Replace("[!inform]", "operation finished").Replace("windowClose()", closeFunc));
                        }
                        else if (((string)answerMsg).IndexOf("</script>") > 0)
                        {
                            //the answer string has included the javascript code, which should writing into the script tag <script lanague=...></script>
                            Response.Write(((string)Application["system.ui.informWithScript"]).Replace("[!inform]", (string)answerMsg).Replace("windowClose()", closeFunc));
                        }
                        else
                        {
                            //answer string without any javascript code, just a simple text
                            Response.Write(((string)Application["system.ui.inform"]).Replace("[!inform]", (string)answerMsg).Replace("windowClose()", closeFunc));
                        }
                        //The answer must left for 3 seconds at least after the "windowClose()" is cancled by "setTimeout", so that you could read the answer information.
                        Response.Write("<script language=javaScript>setTimeout(\"var ecInputs=document.getElementsByTagName('INPUT');if(ecInputs.length>0) ecInputs[0].click();\",3000);</script>");
                    }
                    else if (wf.lastAction(context, 0) > 0)
                    {
                        // Reached when there is no error and no answer but lastAction(context, 0)
                        // is positive.
                        Response.Write(((string)Application["system.ui.inform"]).Replace("[!inform]", "operation finished").Replace("windowClose()", closeFunc));
                        //The answer must left for 3 seconds at least after the "windowClose()" is cancled by "setTimeout", so that you could read the answer information.
                        Response.Write("<script language=javaScript>setTimeout(\"var ecInputs=document.getElementsByTagName('INPUT');if(ecInputs.length>0) ecInputs[0].click();\",3000);</script>");
                    }
                    else
                    {
                        // With no message to show, the window closes at once.
                        Response.Write("<script language=javaScript>" + closeFunc + ";</script>");
                    }

                    // stop runs only if every step above succeeded; an exception skips it and goes
                    // straight to the error template.
                    wf.stop(context);
                }
                catch (Exception ex)
                {
                    // Here the template's windowClose() is left unchanged, so the refresh flag is
                    // not applied.
                    Response.Write(((string)Application["system.ui.error"]).Replace("[!error]", ex.Message));
                }
                // The foot is written after both the success path and the error path.
                Response.Write(Session["system.form.foot"]);
                wf = null;
            }
        }
    }
}
