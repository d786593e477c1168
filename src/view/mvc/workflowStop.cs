/*
 * Ends a workflow context held by the session's workflow object. With flag=1 it only calls stop,
 * writes nothing, and discards any exception. Otherwise it first calls onInput to collect error,
 * answer and result values. From these it chooses an error page, an information page or a bare
 * script, rewrites the template's windowClose() call to windowClose(-1,refreshed), and then stops
 * the context. The refreshed argument is true only when lastAction(context, 1) is positive and a
 * result other than 10 came back.
 */
using System;
using System.Windows.Forms;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;


namespace view.mvc
{
    public class workflowStop : System.Web.IHttpHandler, System.Web.SessionState.IReadOnlySessionState, System.Web.SessionState.IRequiresSessionState
    {
        public void ProcessRequest(System.Web.HttpContext context)
        {
            // Both branches disable caching and buffer the response.
            context.Response.Expires = -1;
            context.Response.Buffer = true;

            if (context.Request.QueryString["flag"] == "1")
            {
                try
                {
                    comvcLib.Icolloa_workflow workflow = (comvcLib.Icolloa_workflow)context.Session["workflow"];
                    // Any exception here, including a missing workflow or a non-numeric context,
                    // is discarded, so flag=1 callers get an empty response whatever happens.
                    workflow.stop(Convert.ToInt32(context.Request.QueryString["context"]));
                    workflow = null;
                }
                catch (Exception) { }
            }
            else
            {
                comvcLib.Icolloa_workflow workflow = (comvcLib.Icolloa_workflow)context.Session["workflow"];
                if (workflow == null)
                {
                    // colloaLogin is called with a null request, and the handler returns whatever
                    // its result.
                    Global.colloaLogin(context.Application, context.Session, null, context.Response);
                    return;
                }

                // The head is written before the try block and the foot after it, so an error
                // message still ends up inside a complete page.
                context.Response.Write(((string)context.Session["system.form.head"]).Replace("[!name]", context.Server.HtmlEncode(context.Server.UrlDecode(context.Request.QueryString["name"]))));

                // A non-numeric context throws outside the try block, after the head has already
                // been written.
                int wfContext = Convert.ToInt32(context.Request.QueryString["context"]);
                try
                {
                    // Type.Missing is the same object as System.Reflection.Missing.Value, so all
                    // five ref arguments start as one sentinel. The checks below compare against
                    // it by reference to detect values that onInput left unset.
                    object errorMsg = Type.Missing;
                    object answerMsg = Type.Missing;
                    object msgResult = Type.Missing;

                    object extra1 = System.Reflection.Missing.Value;
	                object extra2 = System.Reflection.Missing.Value;
                    workflow.onInput(wfContext, ref errorMsg, ref answerMsg, ref msgResult, ref extra1, ref extra2);

                    String wfActionRefreshed = "false";
                    // Short-circuiting means the (int) cast runs only once msgResult has been set.
                    // For example, a positive lastAction with a result of 5 gives "true", while a
                    // result of 10 or an unset result gives "false".
                    if (workflow.lastAction(wfContext, 1) > 0 && msgResult != Type.Missing && (int)msgResult != 10)
                        wfActionRefreshed = "true";
                    String wfActionScript = "windowClose(-1," + wfActionRefreshed + ")";
                    // A DBNull error counts as no error, just like an unset one.
                    if (errorMsg != Type.Missing && (errorMsg != Convert.DBNull))
                    {
                        context.Response.Write(((string)context.Application["system.ui.error"]).Replace("[!error]", errorMsg.ToString()).Replace("windowClose()", wfActionScript));
                    }
                    else if (answerMsg != Type.Missing && (answerMsg != Convert.DBNull))
                    {
                        // This answer text is a command, not a message to show. The user's profile
                        // gets "propery.refresh" set to "1", and the cached catalogue head and
                        // foot views in the session are rebuilt.
                        if ((string)answerMsg == "system.catalogue.refresh")
                        {
                            couserLib.Icolloa_user user = (couserLib.Icolloa_user)context.Session["user"];
                            user.set_profile("propery.refresh", "1");
                            user = null;

                            comvcLib.Icolloa_catalogue catalogue = (comvcLib.Icolloa_catalogue)context.Session["catalogue"];
                            object headType = System.Reflection.Missing.Value;
                            // The sid is looked up by view name, and getView is called with an
                            // empty second argument.
                            context.Session["system.catalogue.head"] = catalogue.getView(catalogue.getSidByName("system.catalogue.head", ref headType), "");
                            object footType = System.Reflection.Missing.Value;
                            context.Session["system.catalogue.foot"] = catalogue.getView(catalogue.getSidByName("system.catalogue.foot", ref footType), "");
                            catalogue = null;

                            context.Response.Write(((string)context.Application["system.ui.inform"]).Replace("[!inform]", "operation finished").Replace("windowClose()", wfActionScript));
                        }
                        else if (((string)answerMsg).IndexOf("</script>") > 0)
                            context.Response.Write(((string)context.Application["system.ui.informWithScript"]).Replace("[!inform]", (string)answerMsg).Replace("windowClose()", wfActionScript));
                        else
                            context.Response.Write(((string)context.Application["system.ui.inform"]).Replace("[!inform]", (string)answerMsg).Replace("windowClose()", wfActionScript));
                        // After 3000 ms the script clicks the first INPUT element on the page, if
                        // there is one, which triggers the template's button without user action.
                        context.Response.Write("<script language=javaScript>setTimeout(\"var ecInputs=document.getElementsByTagName('INPUT');if(ecInputs.length>0) ecInputs[0].click();\",3000);</script>");
                    }
                    else if (workflow.lastAction(wfContext, 0) > 0)
                    {
                        // With no error or answer message, a positive lastAction(wfContext, 0)
                        // still produces the "operation finished" notice.
                        context.Response.Write(((string)context.Application["system.ui.inform"]).Replace("[!inform]", "operation finished").Replace("windowClose()", wfActionScript));
                        context.Response.Write("<script language=javaScript>setTimeout(\"var ecInputs=document.getElementsByTagName('INPUT');if(ecInputs.length>0) ecInputs[0].click();\",3000);</script>");
                    }
                    else
                        context.Response.Write("<script language=javaScript>" + wfActionScript + ";</script>");

                    // stop is reached only when nothing above threw, so a failed onInput or page
                    // build leaves the context running.
                    workflow.stop(wfContext);
                }
                catch (Exception eX)
                {
                    context.Response.Write(((string)context.Application["system.ui.error"]).Replace("[!error]", eX.Message));
                }
                context.Response.Write(context.Session["system.form.foot"]);
                workflow = null;
            }
        }

        public bool IsReusable
        {
            get
            {
                // The handler keeps no fields, so a single instance can be reused.
                return true;
            }
        }
    }
}
