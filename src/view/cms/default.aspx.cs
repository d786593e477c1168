/*
 * Renders a catalogue view for the sid in the query string, or for the sid named "cms" when none
 * is given. Without a logged-in session, the application-wide session's catalogue is used, and
 * only sids from 950000 to 959999 are served without a login. Other sids go through
 * Global.colloaLogin, and then the user's "catalogueX" right for that sid must be positive. The
 * query string and any URL-decoded body are passed to getView2, and exceptions become an "error# "
 * line.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using colloaLib;
using comvcLib;

namespace view.cms
{
    public class _default : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Expires = (int)Application["system.ui.expires"];
            Response.Buffer = true;
            Response.ContentType = "text/html";

            try
            {
                // -99999 means no sid was given, which triggers the "cms" lookup further down.
                int sid = -99999;
                if (Request.QueryString["sid"] != null)
                {
                    // A sid that is not a number throws FormatException and ends in the error
                    // line.
                    sid = System.Convert.ToInt32(Request.QueryString["sid"]);
                }

                Icolloa_catalogue catalogue = null;
                colloaLib.Icolloa_session colloaSession = (colloaLib.Icolloa_session)Session["colloa"];
                if (colloaSession == null || colloaSession.sid <= 0)
                {
                    colloaSession = (colloaLib.Icolloa_session)Application["colloaSession"];
                    catalogue = colloaSession["catalogue"];
                    if (sid == -99999)
                    {
                        object stype = System.Reflection.Missing.Value;
                        sid = catalogue.getSidByName("cms", ref stype);
                    }

                    // Sids in the half-open range [950000, 960000) skip the login step: 950123 is
                    // served directly, while 960000 requires a login.
                    if (sid < 950000 || sid >= 960000)
                    {
                        if (Global.colloaLogin(Application, Session, Request, Response))
                        {
                            colloaSession = (colloaLib.Icolloa_session)Session["colloa"];
                            catalogue = colloaSession["catalogue"];
                        }
                        else
                        {
                            // When login fails, this page writes nothing more.
                            return;
                        }
                    }
                }
                else
                {
                    catalogue = colloaSession["catalogue"];
                    if (sid == -99999)
                    {
                        object stype = System.Reflection.Missing.Value;
                        sid = catalogue.getSidByName("cms", ref stype);
                    }
                }
                string body = null;
                int bodyLen = (int)Request.InputStream.Length;
                if (bodyLen > 0)
                {
                    byte[] buff = new byte[bodyLen];
                    Request.InputStream.Read(buff, 0, bodyLen);
                    body = Server.UrlDecode(System.Text.Encoding.Default.GetString(buff));
                }
                if (sid >= 950000 && sid < 960000)
                {
                    // The body is appended to the query text as active.post=..., so getView2
                    // receives both in one string. A pageRows value in the query string overrides
                    // the catalogue default, and a non-numeric pageRows throws.
                    Response.Write(catalogue.getView2(sid, Request.QueryString.ToString() + (bodyLen > 0 ? "&active.post=" + body : ""),
                        catalogue.viewType, (Request.QueryString["pageRows"] != null ? System.Convert.ToInt32(Request.QueryString["pageRows"]) : catalogue.pageRows)));
                }
                else
                {
                    couserLib.Icolloa_user user = (couserLib.Icolloa_user)colloaSession["user"];
                    // Only logged-in sessions reach here: the anonymous path either returned or
                    // replaced colloaSession with the session object after a successful login.
                    if (user.checkRightObject("catalogueX", sid, 0) > 0)
                    {
                        Response.Write(catalogue.getView2(sid, Request.QueryString.ToString() + (bodyLen > 0 ? "&active.post=" + body : ""),
                            catalogue.viewType, (Request.QueryString["pageRows"] != null ? System.Convert.ToInt32(Request.QueryString["pageRows"]) : catalogue.pageRows)));
                    }
                    else
                    {
                        Response.Write("error# no right");
                    }

                    user = null;
                }

                catalogue = null;
                colloaSession = null;
            }
            catch (Exception ex)
            {
                Response.Write("error# " + ex.Message);
            }
        }
    }
}
