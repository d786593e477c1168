/*
 * Drives workflow forms in two modes, chosen by whether an action query value is present. Without
 * action, it asks the session workflow to render the input page for a context id, and may rewrite
 * skin paths in that markup. With action, it submits the view state for that context. It then
 * writes back, as plain text, the string returned by the context wrapper's onInput, followed by
 * context and name parameters. A missing workflow triggers a login in the first mode and an
 * "invalid session" message in the second.
 */
namespace view.mvc
{
    using comvcLib;
    using System;
    using System.Reflection;
    using System.Web;
    using System.Web.SessionState;

    /// <summary>
    /// Session access is read-only, and the class keeps no fields, so sharing one instance across
    /// requests holds no request state.
    /// </summary>
    public class workflowForm1 : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {
        public bool IsReusable =>
            true;

        public void ProcessRequest(HttpContext context)
        {
            // Expires -1 keeps both modes from being cached. Buffering allows the Clear in the
            // error path.
            context.Response.Expires = -1;
            context.Response.Buffer = true;
            string action = context.Request.QueryString["action"];
            // A missing context value converts to 0.
            int contextId = Convert.ToInt32(context.Request.QueryString["context"]);
            if (action == null)
            {
                Icolloa_workflow workflow = (Icolloa_workflow) context.Session["workflow"];
                if (workflow == null)
                {
                    // Login is called with a null request, unlike the catalogue handlers, which
                    // pass the request.
                    Global.colloaLogin(context.Application, context.Session, null, context.Response);
                }
                else
                {
                    try
                    {
                        // The ref arguments start as the missing-value marker used for optional
                        // COM-style parameters. onInput replaces page with the markup string
                        // written below.
                        object page = Type.Missing;
                        object param1 = Missing.Value;
                        object param2 = Missing.Value;
                        object param3 = Missing.Value;
                        object param4 = Missing.Value;
                        workflow.onInput(contextId, ref page, ref param1, ref param2, ref param3, ref param4);
                        // The rewrite runs only when "../skin" appears after position 0 and the
                        // presentWithoutSkinPath application flag is true. For example, "x
                        // ../skin/a/view.css" becomes "x ../pad/skin/a.css".
                        if ((((string) page).IndexOf("../skin") > 0) && ((bool) context.Application["presentWithoutSkinPath"]))
                        {
                            page = ((string) page).Replace("../skin", "../pad/skin").Replace("/view.css", ".css");
                        }
                        context.Response.Write(page);
                    }
                    catch (Exception exception)
                    {
                        // Clear drops any buffered partial output, so the error form is written
                        // alone.
                        context.Response.Clear();
                        context.Response.Write(((string) context.Session["system.form.head"]).Replace("[!name]", "Error"));
                        context.Response.Write(((string) context.Application["system.ui.error"]).Replace("[!error]", exception.Message));
                        context.Response.Write(context.Session["system.form.foot"]);
                    }
                    workflow = null;
                }
            }
            else
            {
                Icolloa_workflow workflow = (Icolloa_workflow) context.Session["workflow"];
                if (workflow == null)
                {
                    context.Response.Write("invalid session");
                }
                else
                {
                    try
                    {
                        string viewState = context.Request.QueryString["viewState"];
                        // A viewState in the query string takes precedence over one posted in the
                        // form body.
                        if (viewState != null)
                        {
                            // A non-numeric action makes Convert.ToInt32 throw, and the catch
                            // below writes its message.
                            workflow.submitInput(contextId, Convert.ToInt32(action), context.Request.QueryString["actionName"], viewState, Missing.Value, Missing.Value, Missing.Value);
                        }
                        else
                        {
                            workflow.submitInput(contextId, Convert.ToInt32(action), context.Request.QueryString["actionName"], context.Request.Form["viewState"], Missing.Value, Missing.Value, Missing.Value);
                        }
                        // The context wrapper is fetched after submission, so its onInput reflects
                        // the submitted input.
                        Icolloa_context_wrapper wrapper = workflow[contextId];
                        object arg1 = Missing.Value;
                        object arg2 = Missing.Value;
                        object arg3 = Missing.Value;
                        object arg4 = Missing.Value;
                        object arg5 = Missing.Value;
                        // If onInput returns "x", the context is 7 and the name is "A B", the
                        // response is "x?context=7&name=A+B", because UrlEncode turns the space
                        // into "+".
                        context.Response.Write(wrapper.onInput(ref arg1, ref arg2, ref arg3, ref arg4, ref arg5) + "?context=" + contextId + "&name=" + context.Server.UrlEncode(context.Request.QueryString["name"]));
                        wrapper = null;
                    }
                    catch (Exception exception)
                    {
                        // Errors in this mode are written as the bare exception message, with no
                        // form template around them.
                        context.Response.Write(exception.Message);
                    }
                    workflow = null;
                }
            }
        }
    }
}
