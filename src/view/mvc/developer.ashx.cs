/*
 * Renders a catalogue view chosen by sid. The sid comes from the query, or, when absent, from
 * looking up this handler's own file name in the catalogue. Sids from 950000 up to but not
 * including 960000 run for anyone, using the application-wide session when the caller is not
 * logged in. Any other sid needs a login and a catalogueX right for that sid. A posted body is
 * URL-decoded and passed to the view as active.post.
 */
using System;
using System.Web;
using System.Web.SessionState;
using colloaLib;
using comvcLib;
using couserLib;

namespace view.mvc
{
    public class developer : IHttpHandler, System.Web.SessionState.IReadOnlySessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.Expires = (int)context.Application["system.ui.expires"];
            context.Response.Buffer = true; context.Response.ContentType = "text/html";
            
            try
            {
                // -99999 marks that the query had no sid, which triggers the name lookup below.
                int sid = -99999; if (context.Request.QueryString["sid"] != null) sid = Convert.ToInt32(context.Request.QueryString["sid"]);
                Icolloa_catalogue catalogue = null;
                Icolloa_session session = (Icolloa_session)context.Session["colloa"];
                if (session == null || session.sid <= 0)//auto login and execute
                {
                    session = (Icolloa_session)context.Application["colloaSession"]; catalogue = session["catalogue"];
                    if (sid == -99999)
                    {
                        // e.g. the path /view/mvc/report.ashx yields the name "report".
                        string sName = context.Request.Path; sName = sName.Substring(sName.LastIndexOf("/") + 1).Replace(".ashx", "");
                        object stype = System.Reflection.Missing.Value; sid = catalogue.getSidByName(sName, ref stype);
                    }
                    // Outside the open range the caller must log in. If login fails, colloaLogin
                    // has already handled the response, so the handler returns.
                    if (sid < 950000 || sid >= 960000)
                    {
                        if(Global.colloaLogin(context.Application, context.Session, context.Request, context.Response))
                        {
                            session = (Icolloa_session)context.Session["colloa"];
                            catalogue = session["catalogue"];
                        }
                        else return;
                    }
                }
                else
                {
                    catalogue = session["catalogue"];
                    if (sid == -99999)
                    {
                        string sName = context.Request.Path; sName = sName.Substring(sName.LastIndexOf("/") + 1).Replace(".ashx", "");
                        object stype = System.Reflection.Missing.Value; sid = catalogue.getSidByName(sName, ref stype);
                    }
                }

                string sPostValue = null;
                // The body is read as raw bytes, decoded with the system default encoding and then
                // URL-decoded, so a form-encoded post reaches the view as plain text.
                int nPostLen = (int)context.Request.InputStream.Length;
                if (nPostLen > 0)
                {
                    byte[] byData = new byte[nPostLen];
                    context.Request.InputStream.Read(byData, 0, nPostLen);
                    sPostValue = context.Server.UrlDecode(System.Text.Encoding.Default.GetString(byData));
                }

                if (sid >= 950000 && sid < 960000)
                {
                    // The open range skips the right check. A pageRows query value overrides the
                    // catalogue's default.
                    context.Response.Write(catalogue.getView2(sid, context.Request.QueryString.ToString() + (nPostLen > 0 ? "&active.post=" + sPostValue : ""), catalogue.viewType, context.Request.QueryString["pageRows"] != null ? Convert.ToInt32(context.Request.QueryString["pageRows"]) : catalogue.pageRows));
                }
                else
                {
                    Icolloa_user loggedInUser = (Icolloa_user)session["user"];
                    if (loggedInUser.checkRightObject("catalogueX", sid, 0) > 0)
                    {
                        string sViewResult = catalogue.getView2(sid, context.Request.QueryString.ToString() + (nPostLen > 0 ? "&active.post=" + sPostValue : ""), catalogue.viewType, context.Request.QueryString["pageRows"] != null ? Convert.ToInt32(context.Request.QueryString["pageRows"]) : catalogue.pageRows);
                        // When presentWithoutSkinPath is set, skin links are rewritten to
                        // ../pad/skin and view.css references become .css. This happens only when
                        // "../skin" occurs past the first character.
                        if (sViewResult.IndexOf("../skin") > 0 && (bool)context.Application["presentWithoutSkinPath"]) sViewResult = sViewResult.Replace("../skin", "../pad/skin").Replace("/view.css", ".css");
                        context.Response.Write(sViewResult);
                    }
                    else context.Response.Write("error# no right");
                    loggedInUser = null;
                }
                catalogue = null; session = null;
            }
            catch (System.Exception error) { context.Response.Write("error# " + error.Message); }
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
