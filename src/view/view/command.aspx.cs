/*
 * Runs session and notification commands selected by the raw query string. A command starting with
 * "notify." needs a logged-in user whose uid equals the uid parameter. "cluster.sessions.notifyX"
 * anywhere in the string needs a non-empty "client.ipTrust" session entry. Logout closes the
 * application session and clears the ASP.NET session entries and cookies that login sets. Login
 * checks the image code and a failure counter, then opens the session with the posted credentials.
 * It copies the workflow, user, database and messaging objects into the ASP.NET session for the
 * other pages and sets profile cookies.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using colloaLib;
using comvcLib;
using cosvrLib;
using couserLib;

namespace view.view
{
    public partial class command : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Expires=-1;
            Response.Buffer = true;

            // The string is still URL-encoded; IndexOf(...)==0 tests whether the command is the
            // first key.
            String sQueryString = Request.QueryString.ToString();
            // Commands matching neither condition, such as system.login or net.ssid, skip this
            // check.
            if((sQueryString.IndexOf("cluster.sessions.notifyX")>=0&&String.IsNullOrEmpty((String)Session["client.ipTrust"]))
                ||(sQueryString.IndexOf("notify.")==0&&(Session["user"]==null||((Icolloa_user)Session["user"]).uid!=Convert.ToInt32(Request.QueryString["uid"])))) {
                Response.Write("error# no right");
                return;
            }
            if(sQueryString.IndexOf("cluster.sessions.notifyX")>=0)
            {
                Icolloa_sessions sessions = (Icolloa_sessions)Application["colloaSessions"];
                sessions.notifyX(Request.QueryString["uidList"],Request.QueryString["message"],Convert.ToInt32(Request.QueryString["count"]));
                sessions = null;
            }
            else if(sQueryString.IndexOf("notify.count")==0)
            {
                Icolloa_sessions sessions = (Icolloa_sessions)Application["colloaSessions"];
                Response.Write(sessions.notifyXcount(Convert.ToInt32(Request.QueryString["uid"]),null));
                sessions = null;
            }
            else if(sQueryString.IndexOf("notify.todo")==0)
            {
                Icolloa_sessions sessions = (Icolloa_sessions)Application["colloaSessions"];
                Response.Write(sessions.notifyXcount(Convert.ToInt32(Request.QueryString["uid"]),null));
                sessions = null;
            }
            else if(sQueryString.IndexOf("notify.reset")==0) {
                Icolloa_sessions sessions = (Icolloa_sessions)Application["colloaSessions"];
                sessions.notifyXreset(Convert.ToInt32(Request.QueryString["uid"]),0);
                sessions =null;
            }
            else if(sQueryString.IndexOf("system.logout")==0) {
                Icolloa_session session = (Icolloa_session)Session["colloa"];
                if(session!=null) {
                    session.close(0);
                    session=null;

                    // These are the entries that login fills, so other pages see the user as
                    // logged out.
                    Session["system.catalogue.head"]=null;
                    Session["system.catalogue.foot"]=null;
                    Session["catalogue"]=null;
                    Session["workflow"]=null;
                    Session["user"]=null;
                    Session["dbs"]=null;
                    Session["im"]=null;

                    Response.Cookies["profile.password"].Path="/";
                    Response.Cookies["profile.password"].Value="";
                    // A past expiry date makes the browser drop the emptied cookie.
                    Response.Cookies["profile.password"].Expires = new DateTime(2010,1,1);
                }

                // Ajax callers get the target page as text instead of a redirect; Redirect with
                // false does not end the response.
                if(Request.QueryString["_ajax"]!=null)
                    Response.Write("default.aspx");
                else
                    Response.Redirect("default.aspx",false);
            }
            else if(sQueryString.IndexOf("system.login")==0) {
                try {
                    // The stored code is replaced by a fresh GUID before comparing, so each image
                    // code can be tried only once. With no code in the session the check is
                    // skipped.
                    if(Session["validationCode"]!=null) {
                        String sValidationCode = (String)Session["validationCode"];
                        Session["validationCode"] = Guid.NewGuid().ToString();
                        if(Request.Form["validationCode"]!=sValidationCode) {
                            throw new Exception("invalid validation code");
                        }
                    }

                    // After five failed attempts in this ASP.NET session every login throws here.
                    // The count only returns to 0 after a successful login.
                    if(Convert.ToInt32(Session["client.loginFailed"])>=5) {
                        throw new Exception("failed to login over than 5 times");
                    }

                    // An existing session with sid above 0 is treated as already logged in, and
                    // the request returns with an empty response.
                    Icolloa_session session = (Icolloa_session)Session["colloa"];
                    if(session == null) {
                        session = ((Icolloa_application)Application["colloaApplication"]).newSession();
                        session["host"] = Session["host"];
                        Session["colloa"] = session;
                    }
                    else if(session.sid>0) {
                        session = null;
                        return;
                    }

                    String sUserAgent = System.Web.HttpContext.Current.Request.UserAgent;
                    if(sUserAgent!=null) {
                        // A desktop agent naming neither "Windows NT" nor "Macintosh", for example
                        // one on Linux, also counts as mobile.
                        session["client.mobile"] = (Request.Browser.IsMobileDevice || ( !sUserAgent.Contains("Windows NT") && !sUserAgent.Contains("Macintosh") ));
                        session["client.phone"] = (sUserAgent.Contains("Android") || sUserAgent.Contains("iPhone") || sUserAgent.Contains("Windows Phone") || sUserAgent.Contains("MQQBrowser"));
                    }

                    HttpCookieCollection cookies = Request.Cookies;
                    HttpCookie cookie;

                    if((cookie=cookies["colloaV8.appName"])!=null) {
                        session["client.appName"] = cookie.Value;
                        cookie = null;
                    }
                    if((cookie=cookies["colloaV8.deviceToken"])!=null) {
                        session["client.deviceToken"] = cookie.Value;
                        cookie = null;
                    }
                    if((cookie=cookies["colloaV8.subSystem"])!=null) {
                        session["client.subSystem"] = cookie.Value;
                        cookie = null;
                    }
                    if((cookie=cookies["profile.skin"])!=null) {
                        session["profile.skin"] = cookie.Value;
                        cookie = null;
                    }

                    String sOsidLogin = Request.Form["osidLogin"];
                    if(sOsidLogin!=null) {
                        session["profile.osidLogin"] = sOsidLogin;
                        session["profile.osidLoginSource"] = Request.Form["osidLoginSource"];
                    }

                    String nameLogin = Request.Form["nameLogin"];
                    // After the 8-character ";base64;" prefix the value is Base64 of URL-encoded
                    // text, decoded with the system default encoding; e.g. ";base64;YQ==" gives
                    // "a".
                    if(nameLogin.IndexOf(";base64;")==0) {
                        nameLogin = HttpUtility.UrlDecode(System.Text.Encoding.Default.GetString(Convert.FromBase64String(nameLogin.Substring(8))));
                    }

                    String password = Request.Form["password"];
                    if(password.IndexOf(";base64;")==0) {
                        password = HttpUtility.UrlDecode(System.Text.Encoding.Default.GetString(Convert.FromBase64String(password.Substring(8))));
                    }
                    // Any exception from here to the end reaches the catch and counts as a failed
                    // attempt.
                    session.open(nameLogin,password,null);

                    if(Session["system.ui.head"]==null) {
                        // Fills the UI templates in the ASP.NET session if this session has none
                        // yet.
                        Global.colloaLogin(Application,Session,Request,null);
                    }

                    Icolloa_catalogue catalogueLogin = session["catalogue"];
                    if(Session["profile.viewType"]!=null) catalogueLogin.viewType=(String)Session["profile.viewType"];

                    // Catalogue head and foot views are built once at login, using any stored
                    // viewType, and cached in the ASP.NET session.
                    Session["system.catalogue.head"] = catalogueLogin.getView(catalogueLogin.getSidByName("system.catalogue.head"),"");
                    Session["system.catalogue.foot"] = catalogueLogin.getView(catalogueLogin.getSidByName("system.catalogue.foot"),"");
                    Session["catalogue"]=catalogueLogin;
                    catalogueLogin = null;

                    // Pages such as workflowTask and the form handlers read these ASP.NET session
                    // entries, not the application session.
                    Session["workflow"]=session["workflow"];
                    Session["user"] = session["user"];
                    Session["dbs"] = session["dbs"];
                    Session["im"] = session["im"];

                    Response.Cookies["profile.sidLogin"].Path="/";
                    Response.Cookies["profile.sidLogin"].Expires = new DateTime(2050,12,31);
                    Response.Cookies["profile.sidLogin"].Value = (((Icolloa_user)Session["user"]).uid).ToString();

                    // The encode key cookie is set when a key exists, otherwise removed from the
                    // response.
                    if(Global.m_sEncodeKey!=null) {
                        session["profile.encodeKey"] = Global.m_sEncodeKey;

                        Response.Cookies["profile.encodeKey"].Path="/";
                        Response.Cookies["profile.encodeKey"].Expires = new DateTime(2050,12,31);
                        Response.Cookies["profile.encodeKey"].Value=Global.m_sEncodeKey;
                    }
                    else {
                        Response.Cookies.Remove("profile.encodeKey");
                    }

                    session = null;
                    Session["client.loginFailed"]=0;
                } catch(Exception ex) {
                    Session["client.loginFailed"] = Convert.ToInt32(Session["client.loginFailed"])+1;
                    Response.Write(ex.Message);
                }
            }
            else if(sQueryString.IndexOf("net.ssid")==0) {
                // Returns the ASP.NET session ID as plain text.
                Response.Write(Session.SessionID);
            }
        }
    }
}
