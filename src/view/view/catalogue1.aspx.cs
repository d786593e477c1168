/*
 * Renders a catalogue view into the response, either as a full page wrapped in the session's form
 * head and foot, or as a bare fragment when the query string carries "_ajax". The catalogue object
 * comes from the session. When it is absent, Ajax requests fall back to the application-wide
 * session after a referrer host check, and other requests go through Global.colloaLogin. The
 * target is found by "sid" or by "name", and its stype decides whether a user right check runs
 * before getView2 builds the output.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Runtime.Serialization.Json;

namespace view.view
{
    public partial class catalogue1 : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Only the presence of "_ajax" matters, not its value.
            bool isAjax = Request.QueryString["_ajax"] != null;
            comvcLib.Icolloa_catalogue catalogue = (comvcLib.Icolloa_catalogue)Session["catalogue"];
            if(catalogue == null)
            {
                if (isAjax)
                {
                    // Wrapping the host in commas makes only whole list entries match, e.g. host
                    // "b" matches ",a,b," but not ",ab,".
                    if (Request.UrlReferrer != null && ((String)Application["system.webService.rightX"]).IndexOf("," + Request.UrlReferrer.Host + ",") < 0)
                    {
                        Response.Write("error# invalid session and no right for system.webService on "+Request.UrlReferrer.Host);
                        return;
                    }
                    catalogue = (comvcLib.Icolloa_catalogue)((colloaLib.Icolloa_session)Application["colloaSession"])["catalogue"];
                }
                else
                {
                    // A false result ends the page here; on success the catalogue is read again
                    // from the session.
                    if (Global.colloaLogin(Application, Session, Request, Response))
                    {
                        catalogue = (comvcLib.Icolloa_catalogue)Session["catalogue"];
                    }
                    else
                        return;
                }  
                
                          
            }

            if (isAjax)
            {                
                // Expires of -1 marks the fragment as already stale so browsers fetch it anew.
                Response.Expires = -1;
                Response.Buffer = true;
            }
            else
            {
                Response.Expires = (int)Application["system.ui.expires"];
                Response.Buffer = true;
                // The name is URL-decoded and then HTML-encoded before it replaces the [!name]
                // placeholder in the head template.
                Response.Write(((String)Session["system.form.head"]).Replace("[!name]",Server.HtmlEncode(Server.UrlDecode(Request.QueryString["name"]))));
            }
            // stype is an object because getSidByName fills it by ref, and its boxed type is not
            // fixed here.
            object stype = 0;int sid = 0;
            if (Request.QueryString["sid"] != null)
            {
                sid = Convert.ToInt32(Request.QueryString["sid"]);
                stype = catalogue.getStypeBySid(sid);
            }
            else
            {
                sid = catalogue.getSidByName(Request.QueryString["name"], ref stype);
            }
            // Casting through dynamic converts whatever numeric type was boxed, where a direct
            // unboxing cast to long would throw for a boxed int. Views with stype 10 are rendered
            // without checking the user's rights.
            if ((long)(dynamic)stype == 10)
            {
                try
                {
                    String data = "";
                    // Each posted field is appended as "&key=value", e.g. fields a=1 and b=2 give
                    // "&a=1&b=2".
                    for (int i = 0; i < Request.Form.Count; i++)
                    {
                        data += "&" + Request.Form.GetKey(i) + "=" + Request.Form[i];
                    }
                    // With "selfDecode" present the query string is passed as it is, otherwise it
                    // is URL-decoded first. The form data is never decoded. viewType and pageRows
                    // fall back to the catalogue's own values.
                    Response.Write(catalogue.getView2(sid, Request.QueryString["selfDecode"] != null ? Request.QueryString.ToString()+ data : Server.UrlDecode(Request.QueryString.ToString()) + data, Request.QueryString["viewType"] != null ? Request.QueryString["viewType"] : catalogue.viewType, Request.QueryString["pageRows"] != null ? Convert.ToInt32(Request.QueryString["pageRows"]) : catalogue.pageRows));
                }
                catch (Exception ex)
                {                    
                    Response.Write(isAjax ? "error# "+ex.Message : ((String)Application["system.ui.error"]).Replace("[!error]",ex.Message));
                }
            }else
            {
                couserLib.Icolloa_user user = (couserLib.Icolloa_user)Session["user"];
                // A missing user counts as having no right. Otherwise the Select right on
                // catalogueX for this sid must be above zero.
                if (user != null && user.checkRightObject("catalogueX", sid, R.Select) > 0)
                {
                    try
                    {
                        String data = "";
                        for (int i = 0; i < Request.Form.Count; i++)
                        {
                            data += "&" + Request.Form.GetKey(i) + "=" + Request.Form[i];
                        }
                        Response.Write(catalogue.getView2(sid, Request.QueryString["selfDecode"] != null ? Request.QueryString.ToString() + data : Server.UrlDecode(Request.QueryString.ToString()) + data, Request.QueryString["viewType"] != null ? Request.QueryString["viewType"] : catalogue.viewType, Request.QueryString["pageRows"] != null ? Convert.ToInt32(Request.QueryString["pageRows"]) : catalogue.pageRows));
                    }
                    catch (Exception ex)
                    {
                        Response.Write(isAjax ? "error# " + ex.Message : ((String)Application["system.ui.error"]).Replace("[!error]", ex.Message));
                    }

                }
                else
                {
                    Response.Write(isAjax ? "error# no right" : ((String)Application["system.ui.error"]).Replace("[!error]", "no right"));                
                }
                user = null; 
            }                
            if (!isAjax)
            {
                // The foot closes the page opened by the head and is written even after an error
                // message.
                Response.Write(Session["system.form.foot"]);
            }
            catalogue = null;
        }
    }
}
