/*
 * Renders a catalogue view named either by the sid query value or by the handler's own file name.
 * It uses the caller's session when that session has a positive sid, and otherwise the
 * application-wide session. Sids from 950000 to 959999 are served from the shared session without
 * login or rights check. Any other sid triggers Global.colloaLogin and then requires the
 * catalogueX right. A request body is URL-decoded and appended to the query as active.post, and
 * errors are written as "error# " plus the message.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;


namespace view.view
{
    public class developer : System.Web.IHttpHandler, System.Web.SessionState.IReadOnlySessionState, System.Web.SessionState.IRequiresSessionState
    {
        public void ProcessRequest(System.Web.HttpContext context)
        {
            context.Response.Expires = (int)context.Application["system.ui.expires"];
            context.Response.Buffer = true;
            context.Response.ContentType = "text/html";
            try
            {
                // -99999 marks that the query carried no sid, so the sid is resolved from the path
                // instead.
                int sid = -99999;
                if (context.Request.QueryString["sid"] != null)
                    sid = Convert.ToInt32(context.Request.QueryString["sid"]);

                comvcLib.Icolloa_catalogue catalogue = null;

                colloaLib.Icolloa_session colloaSession = (colloaLib.Icolloa_session)context.Session["colloa"];
                // A session whose sid is not positive is treated as having no login.
                if (colloaSession == null || colloaSession.sid <= 0)
                {
                    colloaSession = (colloaLib.Icolloa_session)context.Application["colloaSession"];
                    catalogue = colloaSession["catalogue"];
                    if (sid == -99999)
                    {
                        string fullName = context.Request.Path;
                        // The view name is the last path segment without ".ashx":
                        // "/app/view/orders.ashx" gives "orders".
                        fullName = fullName.Substring(fullName.LastIndexOf("/") + 1).Replace(".ashx", "");
                        object stype = System.Reflection.Missing.Value;
                        sid = catalogue.getSidByName(fullName, ref stype);
                    }
                    // The range is tested on the sid resolved through the shared catalogue. After
                    // a successful login that same sid is rendered with the user's own catalogue.
                    if (sid < 950000 || sid >= 960000)
                    {
                        if (Global.colloaLogin(context.Application, context.Session, context.Request, context.Response))
                        {
                            colloaSession = (colloaLib.Icolloa_session)context.Session["colloa"];
                            catalogue = colloaSession["catalogue"];
                        }
                        else
                            return;
                    }
                }
                else
                {
                    catalogue = colloaSession["catalogue"];
                    if (sid == -99999)
                    {
                        string fullName = context.Request.Path;
                        fullName = fullName.Substring(fullName.LastIndexOf("/") + 1).Replace(".ashx", "");
                        object stype = System.Reflection.Missing.Value;
                        sid = catalogue.getSidByName(fullName, ref stype);
                    }
                }

                string sPostValue = null;
                // The whole request body is read at once, decoded with Encoding.Default, and then
                // URL-decoded.
                int nPostLen = (int)context.Request.InputStream.Length;
                if (nPostLen > 0)
                {
                    byte[] byData = new byte[nPostLen];
                    context.Request.InputStream.Read(byData, 0, nPostLen);
                    sPostValue = context.Server.UrlDecode(System.Text.Encoding.Default.GetString(byData));
                }

                // For example, sid 950123 is rendered here without a user lookup, while 960000 and
                // above take the checked branch below.
                if (sid >= 950000 && sid < 960000)
                    context.Response.Write(catalogue.getView2(sid, context.Request.QueryString.ToString() + (nPostLen > 0 ? "&active.post=" + sPostValue : ""), catalogue.viewType, (context.Request.QueryString["pageRows"] != null) ? Convert.ToInt32(context.Request.QueryString["pageRows"]) : catalogue.pageRows));
                else
                {
                    couserLib.Icolloa_user user = (couserLib.Icolloa_user)colloaSession["user"];
                    if (user.checkRightObject("catalogueX", sid, R.Select) > 0)
                    {
                        string txt = catalogue.getView2(sid, context.Request.QueryString.ToString() + (nPostLen > 0 ? "&active.post=" + sPostValue : ""), catalogue.viewType, (context.Request.QueryString["pageRows"] != null) ? Convert.ToInt32(context.Request.QueryString["pageRows"]) : catalogue.pageRows);
                        // IndexOf > 0 requires "../skin" somewhere after the first character. When
                        // presentWithoutSkinPath is set, "../skin/x/view.css" becomes
                        // "../pad/skin/x/view.css" and then "../pad/skin/x.css".
                        if(txt.IndexOf("../skin") > 0 && (bool)context.Application["presentWithoutSkinPath"])
                            txt = txt.Replace("../skin", "../pad/skin").Replace("/view.css", ".css");
                        context.Response.Write(txt);
                    }
                    else
                        context.Response.Write("error# no right");
                    user = null;
                }
                catalogue = null;
                colloaSession = null;
            }
            catch (Exception eX)
            {
                // Every failure, including a login or lookup failure, a missing user, or a bad
                // pageRows value, reaches the client as a single "error# " line.
                context.Response.Write("error# " + eX.Message);
            }
        }

        public bool IsReusable
        {
            get
            {
                // All state is held in locals, so reuse across requests holds.
                return true;
            }
        }
    }
}
