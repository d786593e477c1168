/*
 * Serves a workflow task form and also takes its submissions, choosing the path by whether the
 * "action" query value is present. Without an action, it asks the session's workflow object,
 * through onInput, for the context's recordset, form HTML, action lists and form script, and
 * writes them between the session's form head and foot. It then emits a script block that shows
 * the action buttons and runs the evaluated form script, and, when actions exist, appends a
 * catalogue view. With an action, it passes the view state to submitInput and writes back the URL
 * of the next page for that context.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using System.Data.OleDb;
using System.Reflection;
using System.Web.Configuration;
using System.Xml.Serialization;
using System.Xml.Xsl;


using ADODB;
using System.Net.Mail;
using System.Security.Permissions;
using Microsoft.Win32;
using System.Data.SqlTypes;
using System.Security.Cryptography;


namespace view.view
{
    /// <summary>
    /// The page writes its output straight to Response and does not rely on server controls.
    /// </summary>
    public class formTaskflow : System.Web.UI.Page
    {
        /// <summary>
        /// The context number from the query string picks which workflow input both branches work
        /// on.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Expiring the page at once stops the browser from caching a form's state, and
            // buffering lets the catch block below clear partial output.
            Response.Expires = -1;
            Response.Buffer = true;

            string action = Request.QueryString["action"];
            // A missing context converts to 0, but a non-numeric value throws here, before either
            // try block.
            int context = Convert.ToInt32(Request.QueryString["context"]);

            comvcLib.Icolloa_workflow workflow;
            if (action == null)
            {
                workflow = (comvcLib.Icolloa_workflow)Session["workflow"];
                if (workflow == null)
                {
                    // A session without a workflow is sent through the login handling, and nothing
                    // else is written.
                    Global.colloaLogin(Application, Session, null, Response);
                    return;
                }

                try
                {
                    // The name is URL-decoded and then HTML-encoded before it replaces the [!name]
                    // marker in the head template.
                    Response.Write(((string)Session["system.form.head"]).Replace("[!name]", Server.HtmlEncode(Server.UrlDecode(Request.QueryString["name"]))));

                    // These placeholders are filled by onInput through its ref parameters and are
                    // cast to their real types only after the call.
                    object recordset = Type.Missing;
                    object formHtml = Type.Missing;
                    object actions = Type.Missing;
                    object realActions = Type.Missing;
                    object formScript = Type.Missing;
                    workflow.onInput(context, ref recordset, ref formHtml, ref actions, ref realActions, ref formScript);

                    Recordset rs = (Recordset)recordset;
                    // A phone view wraps the form in a container div only when the form HTML
                    // carries neither the hide4phone nor the show4phone marker.
                    if (((comvcLib.Icolloa_catalogue)Session["catalogue"]).viewType.IndexOf("viewPhone") >= 0
                        && ((string)formHtml).IndexOf("<!--hide4phone") < 0
                        && ((string)formHtml).IndexOf("<!--show4phone") < 0)
                    {
                        Response.Write("<div class=formTaskflowContainer><form class=formTaskflow onsubmit='return false;'>" + formHtml + "</form></div>");
                    }
                    else
                    {
                        Response.Write("<form class=formTaskflow onsubmit='return false;'>" + formHtml + "</form>");
                    }

                    // This hidden field is what a post carries back, and the action branch reads
                    // it through Request.Form.
                    Response.Write("<form method='post'><input type=hidden id=viewState name=viewState></form>");

                    // When no actions are returned, only a cancel button is shown.
                    if (((string)actions).Length > 0)
                    {
                        Response.Write("<script language=javaScript>workflowActionsShow(\"" + actions + "\");");
                    }
                    else
                    {
                        Response.Write("<script language=javaScript>workflowActionsShow(\"cancel\");");
                    }

                    // The real actions are comma-separated codes, and the loop walks them from
                    // last to first. For "5,150" it writes the save button first and then
                    // printForm. Codes with no matching branch are skipped.
                    string[] realActionStrings = ((string)realActions).Split(',');
                    for (int actionIndex = realActionStrings.Length - 1; actionIndex >= 0; actionIndex--)
                    {
                        if (realActionStrings[actionIndex] == "5")
                        {
                            Response.Write("workflowActionShow(translate['printForm'],5,1,1);");
                        }
                        else if (realActionStrings[actionIndex] == "91")
                        {
                            Response.Write("workflowActionShow(translate['rejectTo'],91,1,1);");
                        }
                        else if (realActionStrings[actionIndex] == "100")
                        {
                            Response.Write("workflowActionShow(translate['withdraw'],100,1,1);");
                        }
                        else if (realActionStrings[actionIndex] == "120")
                        {
                            Response.Write("workflowActionShow(translate['forwardTo'],120,1,1);");
                        }
                        else if (realActionStrings[actionIndex] == "150")
                        {
                            // Code 150 becomes a save-draft button when actions exist; otherwise
                            // it is shown as a plain save under code 151.
                            if (((string)actions).Length > 0)
                            {
                                Response.Write("workflowActionShow(translate['saveDraft'],150,1,1);");
                            }
                            else
                            {
                                Response.Write("workflowActionShow(translate['save'],151,1,1);");
                            }
                        }

                    }

                    // The form script runs only when onInput returned one as a string.
                    if (formScript.GetType() == typeof(string))
                    {
                        comvcLib.Icolloa_context_wrapper context_wrapper = workflow[context];
                        if (((string)formScript).IndexOf("opener") >= 0)
                        {
                            // With more than one input, or with a record that is not being added,
                            // the opener is cleared so its data is not read again. Otherwise, when
                            // there is no opener or it lacks a 'dbf.subject' element, a hidden
                            // iframe is filled with the opener source page and stands in as the
                            // opener.
                            if (context_wrapper.totalInputs > 1 || rs.EditMode != EditModeEnum.adEditAdd)
                            {
                                Response.Write("if(opener){try{opener=0;}catch(err){opener=null;}/*prevent to get data from opener again*/}");
                            }
                            else
                            {
                                Response.Write("if(!opener||!opener.document.getElementById('dbf.subject')){");
                                Response.Write("var _ifmOpener=document.createElement('IFRAME');_ifmOpener.style.display='none';document.documentElement.appendChild(_ifmOpener);");
                                Response.Write("opener=_ifmOpener.contentWindow;_docOpener=opener.document;_docOpener.open();");
                                Response.Write("_docOpener.write(ajax('catalogue1.aspx?name=form.opener.source&" + Server.UrlEncode(context_wrapper.fullRequest) + "'));");
                                Response.Write("_docOpener.close();_docOpener=null;}");
                            }
                        }

                        colloaLib.Icolloa_session colloa = (colloaLib.Icolloa_session)Session["colloa"];
                        comvcLib.Icolloa_script script = (comvcLib.Icolloa_script)colloa["script"];
                        // "<br>" and "&quot;" are turned back into newlines and quotes both before
                        // evaluation and in its output.
                        Response.Write(script.evalStringByRs(rs, ((string)formScript).Replace("<br>", "\r\n").Replace("&quot;", "\""), 1, 0, context_wrapper.fullRequest).Replace("<br>", "\r\n").Replace("&quot;", "\""));
                        context_wrapper = null;
                        script = null;
                        colloa = null;
                    }

                    // This closes the script block opened by workflowActionsShow, so formOnLoad
                    // runs after every button and the form script are set up.
                    Response.Write("formOnLoad();</script>");

                    if (((string)actions).Length > 0)
                    {
                        comvcLib.Icolloa_catalogue catalogue = (comvcLib.Icolloa_catalogue)Session["catalogue"];
                        // The catalogue view's request string is built from the recordset's
                        // workflow fields, so every field named here must exist in the recordset.
                        Response.Write(catalogue.getView2((int)Application["taskflow.process"], "catalogue=0&modello=" + rs.Fields["modello"].Value + "&objects=" + rs.Fields["sid"].Value + "&psid=" + rs.Fields["psid"].Value + "&stype=" + rs.Fields["stype"].Value + "&statusX=" + rs.Fields["statusX"].Value + "&procX=" + rs.Fields["procX"].Value + "&flowX=" + rs.Fields["flowX"].Value + "&flowSid=" + rs.Fields["flowSid"].Value, catalogue.viewType, 1024));
                        catalogue = null;
                    }

                    Response.Write(Session["system.form.foot"]);

                    rs = null;
                }
                catch (Exception error)
                {
                    // Clearing works only because the output is buffered, so the error page
                    // replaces any half-written form.
                    Response.Clear();
                    Response.Write(((string)Session["system.form.head"]).Replace("[!name]", "Error"));
                    Response.Write(((string)Application["system.ui.error"]).Replace("[!error]", error.Message));
                    Response.Write(Session["system.form.foot"]);
                }

                workflow = null;
            }
            else
            {
                workflow = (comvcLib.Icolloa_workflow)Session["workflow"];
                if (workflow == null)
                {
                    // The submit path answers in plain text, not a page, so the client receives
                    // this bare message.
                    Response.Write("invalid session");
                    return;
                }

                try
                {
                    // A view state in the query string takes priority, and the posted form field
                    // is read only when it is absent.
                    object viewState = Request.QueryString["viewState"];
                    if (viewState != null)
                    {
                        workflow.submitInput(context, Convert.ToInt32(action), Request.QueryString["actionName"], viewState);
                    }
                    else
                    {
                        viewState = Request.Form["viewState"];
                        if (viewState != null && Request.QueryString["htmlEncoded"] != null)
                        {
                            // With the htmlEncoded flag set, the value is decoded by stringDecode
                            // in mode 1, and then %0A, &lt; and &gt; are turned back into newline,
                            // < and >.
                            viewState = Global.stringDecode((string)viewState, 1).Replace("%0A", "\n").Replace("&lt;", "<").Replace("&gt;", ">");
                        }
                        // The view state passed here may still be null when neither the query
                        // string nor the post supplies one.
                        workflow.submitInput(context, Convert.ToInt32(action), Request.QueryString["actionName"], viewState);
                    }

                    comvcLib.Icolloa_context_wrapper context_wrapper = workflow[context];
                    // The reply is the next page's URL, built from the page name that onInput
                    // returns. If it returns "formTaskflow" for context 3, the reply is
                    // "formTaskflow.aspx?context=3&name=…".
                    Response.Write(context_wrapper.onInput() + ".aspx?context=" + context + "&name=" + Server.UrlEncode(Request.QueryString["name"]));
                    context_wrapper = null;
                }
                catch (Exception error)
                {
                    // A non-numeric action or any submit failure ends here, and only the message
                    // text is written as the reply.
                    Response.Write(error.Message);
                }

                workflow = null;
            }
        }
    }
}
