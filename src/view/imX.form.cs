// Kept out of the build: a form viewer from another version of the program (coa_util, _view,
// _fasade, cls_form and eForm exist nowhere here). The site's imX is the message handler in
// view/imX.cs.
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
            /// <summary>
            /// Serves one form request. It signs the user in when the session has none and checks
            /// the right named by id. It then renders the form or writes an error page, and ends
            /// the response.
            /// </summary>
            public void ProcessRequest(HttpContext context)
            {
                // Expires -1 makes the page already expired, so the browser won't reuse a cached
                // copy; Buffer keeps the output until End sends it.
                context.Response.Expires = -1;
                context.Response.Buffer = true;

                couserLib.Icolloa_user user = (couserLib.Icolloa_user)context.Session["user"];
                // When the session holds no user, colloaLogin is tried; if it fails the method
                // returns at once, skipping the Response.End below.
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
                        // id comes straight from the query string and is also the object type in
                        // the right check, which uses sid 0 and right 0.
                        string id = context.Request.QueryString["id"];
                        if (user.checkRightObject(id, 0, 0) > 0)
                        {
                            _view form = new _view();
                            form.adapt(context, id);
                            form.processLoad();
                            // The session's recordset is closed here, after processLoad, and again
                            // at the end of the branch.
                            if(context.Session["recordset"] is ADODB.Recordset)
                                ((ADODB.Recordset)context.Session["recordset"]).Close();
                            _fasade fasade = new view._fasade();
                            // The detail lookup needs three things: a non-empty detailsrc for id,
                            // a recordset in the session, and that recordset not at EOF. Otherwise
                            // the form is displayed directly.
                            if ((cls_form.detailsrc(id).Length > 0) && context.Session["recordset"] is ADODB.Recordset && !((ADODB.Recordset)context.Session["recordset"]).EOF)
                            {
                                // browseInstance returns a row count. With 1, hidden key fields
                                // are built and the detail is shown; with 3, the detail is shown
                                // without keys; with 0 or less, a not-found page is written.
                                int lookup_rows = form._colloa_browse.browseInstance((ADODB.Recordset)context.Session["recordset"]);
                                if (lookup_rows == 1)
                                    form.keystring = form.htmlHiddenKeys((ADODB.Recordset)context.Session["recordset"]);
                                if (lookup_rows > 0)
                                {
                                    form.context["form1.detail"] = form.reDisplay();
                                    form.process(context);
                                }
                                else
                                {

                                    // With no rows, the form falls back to new mode with adding
                                    // turned on. The error page is built from the session's head
                                    // and foot and the not-found template, with [!name], [!error]
                                    // and [!idx] filled in.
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
                            // Closing again here leaves the session's recordset closed when the
                            // right check passes.
                            if (context.Session["recordset"] is ADODB.Recordset)
                                ((ADODB.Recordset)context.Session["recordset"]).Close();
                        }
                        else
                        {
                            // Without the right, the same head and foot frame the general error
                            // template, filled with the text no right.
                            context.Response.Write(((string)context.Session["system.form.head"]).Replace("[!name]", "Error"));
                            context.Response.Write(((string)context.Application["system.ui.error"]).Replace("[!error]", "no right"));
                            context.Response.Write(context.Session["system.form.foot"]);
                        }
                // End sends the buffered output and stops the request, so nothing more is written
                // after it.
                user = null;
                context.Response.End();
            }
        }
    }
}
