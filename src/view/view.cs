using System;
using System.Web;
using ADODB;
using codataLib;
using cosvrLib;
using coa_util;
using Microsoft.CSharp.RuntimeBinder;

namespace view
{
    namespace view
    {
        public partial class imX : IHttpHandler, System.Web.SessionState.IReadOnlySessionState, System.Web.SessionState.IRequiresSessionState
        {
            public void ProcessRequest(HttpContext context)
            {
                // An expiry of -1 marks the page as already expired, so browsers re-request it
                // instead of showing a cached copy of rights-checked content.
                context.Response.Expires = -1;
                context.Response.Buffer = true;

                // With no user in session, login is tried first; when it fails it has handled the
                // response itself, so the handler just returns.
                couserLib.Icolloa_user user = (couserLib.Icolloa_user)context.Session["user"];
                if (user == null)
                {
                    if (Global.colloaLogin(context.Application, context.Session, context.Request, context.Response))
                    {
                        user = (couserLib.Icolloa_user)context.Session["user"];
                    }
                    else
                    {
                        return;
                    }
                }
                        string id = context.Request.QueryString["id"];
                        // Only a positive result grants access; zero or negative shows the "no
                        // right" page.
                        if (user.checkRightObject(id, 0, 0) > 0)
                        {
                            _view form = new _view();
                            form.adapt(context, id);
                            form.processLoad();
                            if(context.Session["recordset"] is ADODB.Recordset)
                                ((ADODB.Recordset)context.Session["recordset"]).Close();
                            _fasade fasade = new view._fasade();
                            // Rows are browsed only when the form has a detail source and the
                            // session recordset has rows; otherwise the form renders directly.
                            if ((cls_form.detailsrc(id).Length > 0) && context.Session["recordset"] is ADODB.Recordset && !((ADODB.Recordset)context.Session["recordset"]).EOF)
                            {
                                int lookup_rows = form._colloa_browse.browseInstance((ADODB.Recordset)context.Session["recordset"]);
                                // With exactly one matching row, its keys go into hidden fields so
                                // the form addresses that record.
                                if (lookup_rows == 1)
                                    form.keystring = form.htmlHiddenKeys((ADODB.Recordset)context.Session["recordset"]);
                                if (lookup_rows > 0)
                                {
                                    form.context["form1.detail"] = form.reDisplay();
                                    form.process(context);
                                }
                                else
                                {

                                    // With no matching rows, the session switches to new mode with
                                    // add enabled before the not-found page is written.
                                    context.Session["form.mode"] = eForm.mode_new;
                                    context.Session["form.form.add"] = "yes";
                                    context.Response.Write(((string)context.Session["system.form.head"]).Replace("[!name]", "Error"));
                                    context.Response.Write(((string)context.Application["system.ui.error_not_found"]).Replace("[!error]", (string)context.Session["form.not_found"]).Replace("[!idx]", form._colloa_browse.idx_form));
                                    context.Response.Write(context.Session["system.form.foot"]);
                                }
                            }
                            else
                            {
                                form.context["form1.detail"] = form.reDisplay();
                                form.process(context);
                            }
                            if (context.Session["recordset"] is ADODB.Recordset)
                                ((ADODB.Recordset)context.Session["recordset"]).Close();
                        }
                        else
                        {
                            context.Response.Write(((string)context.Session["system.form.head"]).Replace("[!name]", "Error"));
                            context.Response.Write(((string)context.Application["system.ui.error"]).Replace("[!error]", "no right"));
                            context.Response.Write(context.Session["system.form.foot"]);
                        }
                user = null;
                // Response.End stops the request here, so nothing after this line in the pipeline
                // writes to the page.
                context.Response.End();
            }

            /// <summary>
            /// One instance serves many requests, so all per-request state stays in locals.
            /// </summary>
            public bool IsReusable
            {
                get
                {
                    return true;
                }
            }
        }
    }

}

namespace view.mvc
{
    public class workflow : IHttpHandler, System.Web.SessionState.IReadOnlySessionState, System.Web.SessionState.IRequiresSessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.Expires = -1;
            context.Response.Buffer = true;

            couserLib.Icolloa_user user = (couserLib.Icolloa_user)context.Session["user"];
            if (user == null)
            {
                if (Global.colloaLogin(context.Application, context.Session, context.Request, context.Response))
                {
                    user = (couserLib.Icolloa_user)context.Session["user"];
                }
                else
                {
                    return;
                }
            }
            // A missing sid converts to 0; a non-numeric one throws before the try block.
            int sid = Convert.ToInt32(context.Request.QueryString["sid"]);
            if (user.checkRightObject("workflowX", sid, 0) > 0)
            {
                try
                {
                    // With no workflow in session the cast yields null, and start then throws into
                    // the catch below.
                    comvcLib.Icolloa_workflow wf = (comvcLib.Icolloa_workflow)context.Session["workflow"];
                    int idx = wf.start(sid,context.Request.QueryString.ToString() , context.Request.Form["viewState"]);
                    comvcLib.Icolloa_context_wrapper cx = wf[idx];
                    // Passing false lets the request continue past the redirect instead of ending
                    // the thread.
                    context.Response.Redirect(cx.onInput() + "?context=" + idx + "&name=" + HttpUtility.UrlEncode(context.Request.QueryString["name"]), false);
                    cx = null;
                    wf = null;
                }
                catch (Exception ex)
                {

                    context.Response.Write(((string)context.Session["system.form.head"]).Replace("[!name]", "Error"));
                    // The message is HTML-encoded because it is placed inside page markup.
                    context.Response.Write(((string)context.Application["system.ui.error"]).Replace("[!error]", HttpUtility.HtmlEncode(ex.Message)));
                    context.Response.Write(context.Session["system.form.foot"]);
                }
                
            }
            else
            {
                context.Response.Write(((string)context.Session["system.form.head"]).Replace("[!name]", "Error"));
                context.Response.Write(((string)context.Application["system.ui.error"]).Replace("[!error]", "no right"));
                context.Response.Write(context.Session["system.form.foot"]);
            }

            user = null;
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
