/*
 * Runs the web application's lifecycle around a colloaLib application object. Startup loads that
 * object once, copies its settings and view ids into Application state, and keeps a built-in
 * anonymous session whose catalogue renders shared pages. Each new ASP.NET session records the
 * client host and whether its address matches the trusted-IP list. colloaLogin then uses that
 * state plus cookies or the Windows domain identity to open a per-user colloa session and caches
 * its services in the ASP.NET session. A startup failure is kept in a static field, and
 * Application_Error reports it in place of whatever error a later request raises. stringEncode and
 * stringDecode pair a key-driven character swap with URL-safe escaping, and shutdown closes the
 * sessions and any stored Office instances.
 */
namespace view
{
    using codataLib;
    using colloaLib;
    using comvcLib;
    using couserLib;
    using Microsoft.Office.Interop.Word;
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web;
    using System.Web.Configuration;
    using System.Web.Security;
    using System.Web.SessionState;

    /// <summary>
    /// Static fields are shared by every request and session of the app domain, while the instance
    /// handlers run once per event.
    /// </summary>
    public class Global : HttpApplication
    {
        /// <summary>
        /// Key for the character swap in stringEncode and stringDecode, and the value sent in the
        /// profile.encodeKey cookie; it is null when the setting is missing or empty, which turns
        /// the swap off.
        /// </summary>
        public static string m_sEncodeKey;
        /// <summary>
        /// Set only when Application_Start throws; while it is non-null, Application_Error answers
        /// every unhandled error with this text instead.
        /// </summary>
        public static string m_sAppError;

        /// <summary>
        /// Runs once per app domain. Every Application key that later handlers cast is stored here,
        /// so an exception partway through leaves the remaining keys unset and is recorded in
        /// m_sAppError.
        /// </summary>
        protected void Application_Start(object sender, EventArgs e)
        {
            try
            {
                Icolloa_application app = new colloaLib.application();
                string sClusterService = WebConfigurationManager.AppSettings["clusterService"];
                string sPath = WebConfigurationManager.AppSettings["serverPath"];
                if (sPath != null)
                {
                    // The placeholder is replaced by the virtual path with slashes turned into
                    // underscores, so a site at /crm gives _crm and each virtual directory can
                    // point at its own server path.
                    sPath = sPath.Replace("[!VirtualPath]", HttpRuntime.AppDomainAppVirtualPath.Replace('/', '_'));
                    // The second argument is the literal clusterService whenever that setting
                    // exists at all, whatever its value, and empty otherwise.
                    app.load(sPath, (sClusterService == null) ? "" : "clusterService");
                }
                else
                {
                    app.load("", (sClusterService == null) ? "" : "clusterService");
                }

                cosvrLib.Icolloa_utility utility = app["utility"];
                m_sEncodeKey = utility["system.encode.key"];
                // An empty key is normalised to null so that every check elsewhere only needs to
                // test for null.
                if (m_sEncodeKey != null && m_sEncodeKey.Length == 0)
                {
                    m_sEncodeKey = null;
                }
                Application["system.ui.expires"] = Convert.ToInt32(utility["system.ui.expires"]);
                Application["system.ui.default"] = utility["system.ui.default"];
                Application["system.ip.trust"] = utility["system.ip.trust"];
                Application["system.ui.sso"] = utility["system.ui.sso"];
                Application["system.workflowBatch.rightX"] = utility["system.workflowBatch.rightX"];
                Application["system.cataloguePortal.rightX"] = utility["system.cataloguePortal.rightX"];
                Application["system.webService.rightX"] = utility["system.webService.rightX"];
                Application["system.sapConnector.rightX"] = utility["system.sapConnector.rightX"];
                Application["system.files.extensionPrevented"] = utility["system.files.extensionPrevented"];
                // When system.files.path is empty, files default to data\files\ under the
                // application's path.
                string sFilesPath = utility["system.files.path"];
                if (sFilesPath.Length > 0)
                {
                    Application["system.files.path"] = sFilesPath;
                }
                else
                {
                    Application["system.files.path"] = app.path + "data\\files\\";
                }
                utility = null;

                // This anonymous session supplies the catalogue used to resolve view ids and to
                // render shared pages before any user logs in; it stays open for the app's
                // lifetime and is closed in Application_End.
                colloaLib.Icolloa_session session = app.newSession();
                session.set_variable("host", "(built-in)");
                session.open("anonymous", "0000000000", null);

                // Pages rendered per user later are stored only as numeric sids, which colloaLogin
                // casts to int; the error, inform and invalid-session pages are rendered once here
                // with empty parameters and stored as finished text.
                comvcLib.Icolloa_catalogue catalogue = session["catalogue"];
                Application["system.ui.head"] = catalogue.getSidByName("system.ui.head", Type.Missing);
                Application["system.ui.foot"] = catalogue.getSidByName("system.ui.foot", Type.Missing);
                Application["system.form.head"] = catalogue.getSidByName("system.form.head", Type.Missing);
                Application["system.form.foot"] = catalogue.getSidByName("system.form.foot", Type.Missing);
                Application["form.fieldSource.userX"] = catalogue.getSidByName("form.fieldSource.userX", Type.Missing);
                Application["taskflow.selectUsers"] = catalogue.getSidByName("taskflow.selectUsers", Type.Missing);
                Application["taskflow.process"] = catalogue.getSidByName("taskflow.process", Type.Missing);
                Application["system.ui.login"] = catalogue.getSidByName("system.ui.login", Type.Missing);
                Application["form.fieldScalar"] = catalogue.getSidByName("form.fieldScalar", Type.Missing);
                Application["form.fieldSource.tree"] = catalogue.getSidByName("form.fieldSource.tree", Type.Missing);
                Application["form.fieldSource.list"] = catalogue.getSidByName("form.fieldSource.list", Type.Missing);
                Application["system.ui.error"] = catalogue.getView(catalogue.getSidByName("system.ui.error", Type.Missing), "");
                Application["system.ui.inform"] = catalogue.getView(catalogue.getSidByName("system.ui.inform", Type.Missing), "");
                Application["system.ui.informWithScript"] = catalogue.getView(catalogue.getSidByName("system.ui.informWithScript", Type.Missing), "");
                Application["system.ui.invalidSession"] = catalogue.getView(catalogue.getSidByName("system.ui.invalidSession", Type.Missing), "");
                catalogue = null;
                // The shared session, the database and sessions objects and the application itself
                // are handed to Application state for colloaLogin and Application_End, and the
                // local references are cleared afterwards.
                Application["colloaSession"] = session;
                session = null;
                Application["colloaDbs"] = app["dbs"];
                Application["colloaSessions"] = app["sessions"];
                Application["colloaApplication"] = app;
                app = null;

                // True when the site root has no skin folder; colloaLogin then rewrites skin links
                // in rendered heads to ../pad/skin.
                Application["presentWithoutSkinPath"] = !System.IO.Directory.Exists(Server.MapPath("~") + "skin\\");
            }
            catch (Exception ex)
            {
                // The stack trace is appended only when it carries source line numbers, which
                // happens when debugging symbols are present. It is joined with an HTML break
                // because the text is written into a page.
                if (ex.StackTrace.IndexOf(".cs:line ") > 0)
                {
                    m_sAppError = "[application.load] [" + ex.Source + "] " + ex.Message + "<br>" + ex.StackTrace;
                }
                else
                {
                    m_sAppError = "[application.load] [" + ex.Source + "] " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Records per-session client details that colloaLogin reads later. A request carrying
        /// net.ssid skips all of it, so host, client.ipTrust and client.loginFailed stay unset for
        /// such a session.
        /// </summary>
        protected void Session_Start(object sender, EventArgs e)
        {
            string sSessionID = Session.SessionID;
            if (Request.QueryString["net.ssid"] != null) return;

            // The displayed host prefers the X-Forwarded-For header, then the direct peer address,
            // then unknown; the IPv6 loopback is shown as 127.0.0.1.
            string sHost = Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
            if (sHost == null)
            {
                sHost = Request.ServerVariables["REMOTE_ADDR"];
            }
            if (sHost == null)
            {
                sHost = "unknown";
            }
            else if (sHost == "::1")
            {
                sHost = "127.0.0.1";
            }

            // Trust is judged on the direct peer address only, never on the forwarded header, with
            // the same loopback normalisation.
            string sRemoteAddr = Request.ServerVariables["REMOTE_ADDR"];
            if (sRemoteAddr == "::1")
            {
                sRemoteAddr = "127.0.0.1";
            }

            bool bTrust = false;
            // Entries are comma-separated patterns and empty entries are dropped. A null remote
            // address means the loop never runs, so the client stays untrusted.
            string[] sTrusts = ((string)Application["system.ip.trust"]).Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; sRemoteAddr != null && i < sTrusts.Length; i++)
            {
                string sIP = "^" + sTrusts[i].Replace(".", @"\.").Replace("*", @"\d{1,3}") + "$";
                if (Regex.IsMatch(sRemoteAddr, sIP, RegexOptions.IgnoreCase))
                {
                    bTrust = true;
                    break;
                }
            }
            sTrusts = null;

            Session["host"] = sHost;
            // Stored as a ready-made query-string fragment so colloaLogin can prepend it directly
            // to the login view's parameters; untrusted clients get an empty string.
            Session["client.ipTrust"] = bTrust ? "client.ipTrust=1&" : "";
            Session["client.loginFailed"] = 0;
        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {

        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// A recorded startup failure takes precedence over the current exception. In both cases
        /// ClearError stops ASP.NET from rendering its own error page after this one.
        /// </summary>
        protected void Application_Error(object sender, EventArgs e)
        {
            if (m_sAppError != null)
            {
                Response.Clear();
                Response.Write("<!DOCTYPE html>\r\n<html><head><meta http-equiv='Content-Type' content='text/html; charset=utf-8' /><title>Error</title></head>\r\n" +
                                "<body>error# " + m_sAppError + "</body></html>");
                Server.ClearError();
                return;
            }

            // Only the innermost exception is reported, and its message is HTML-encoded before it
            // is written into the page.
            Exception ex = Server.GetLastError().GetBaseException();
            if (ex != null)
            {
                Response.Clear();
                Response.Write("<!DOCTYPE html>\r\n<html><head><meta http-equiv='Content-Type' content='text/html; charset=utf-8' /><title>Error</title></head>\r\n" +
                                "<body>error# [ " + ex.Source + " ] " + HttpUtility.HtmlEncode(ex.Message) + "</body></html>");
                Server.ClearError();
            }
        }

        /// <summary>
        /// Closes the user's colloa session only when colloaLogin created one and it was actually
        /// opened, shown by a sid above zero; an unopened one is simply dropped with the rest of
        /// the session.
        /// </summary>
        protected void Session_End(object sender, EventArgs e)
        {
            Icolloa_session s = (Icolloa_session)Session["colloa"];
            if (s != null && s.sid > 0)
            {
                s.close(-1);
                s = null;
            }
            Session.Clear();
        }

        /// <summary>
        /// Releases what Application_Start stored, in order: first the shared anonymous session,
        /// then the application through unload. Office instances are quit only if some code has
        /// placed them in Application state under these keys.
        /// </summary>
        protected void Application_End(object sender, EventArgs e)
        {
            Icolloa_session s = (Icolloa_session)Application["colloaSession"];
            if (s != null)
            {
                s.close(-1);
                s = null;
            }
            Application["colloaSession"] = null;

            Icolloa_application app = (Icolloa_application)Application["colloaApplication"];
            if (app != null)
            {
                app.unload("");
                app = null;
            }

            Microsoft.Office.Interop.Word.Application wordApp = (Microsoft.Office.Interop.Word.Application)Application["office.word.application"];
            if (wordApp != null)
            {
                // Quit takes three optional COM arguments by reference, so Missing.Value is passed
                // for each to keep Word's defaults.
                object missing = System.Reflection.Missing.Value;
                wordApp.Quit(ref missing, ref missing, ref missing);
                wordApp = null;
            }

            Microsoft.Office.Interop.Excel.Application excelApp = (Microsoft.Office.Interop.Excel.Application)Application["office.excel.application"];
            if (excelApp != null)
            {
                excelApp.Quit();
                excelApp = null;
            }

            Microsoft.Office.Interop.PowerPoint.Application pptApp = (Microsoft.Office.Interop.PowerPoint.Application)Application["office.ppt.application"];
            if (pptApp != null)
            {
                pptApp.Quit();
                pptApp = null;
            }

            Application.Clear();
        }

        /// <summary>
        /// With iLevel above zero and a key configured, characters are first swapped through the
        /// key and then escaped; otherwise only the escaping is done. stringDecode reverses both
        /// steps in the opposite order.
        /// </summary>
        public static string stringEncode(string sValue, int iLevel = 0)
        {
            if (iLevel > 0 && m_sEncodeKey != null)
            {
                string sortKey = m_sEncodeKey;

                StringBuilder sbSortedValue = new StringBuilder();
                // The reversed key is the swap table: a character at position p in the key becomes
                // the character at position p of the reversed key. With key abc the reversed key
                // is cba, so a becomes c, b stays b, c becomes a, and characters outside the key
                // such as x pass through. Applying the same swap twice restores the input, which
                // is why stringDecode uses the identical table.
                for (int ichar = sortKey.Length - 1; ichar >= 0; ichar--)
                {
                    sbSortedValue.Append(sortKey[ichar]);
                }
                string sortedValue = sbSortedValue.ToString();
                sbSortedValue = null;

                List<string> sChars = new List<string>();
                for (int ichar = 0; ichar < sValue.Length; ichar++)
                {
                    sChars.Add(sValue.Substring(ichar, 1));
                }

                string sEncoded = "";
                int iKeyPos = -1;
                for (int iValuePos = 0; iValuePos < sChars.Count; iValuePos++)
                {
                    // IndexOf finds the first occurrence, so a character that appears more than
                    // once in the key always maps by its first position.
                    iKeyPos = sortKey.IndexOf(sChars[iValuePos]);
                    if (iKeyPos >= 0)
                    {
                        sEncoded += sortedValue.Substring(iKeyPos, 1);
                    }
                    else
                    {
                        sEncoded += sChars[iValuePos];
                    }
                }
                sChars = null;

                // Percent is escaped first so that the escapes added after it are not escaped
                // again, and UrlEncode then encodes those percent signs too. For example a+b
                // becomes a%2bb and then a%252bb, which stringDecode turns back into a+b.
                return HttpUtility.UrlEncode(sEncoded.Replace("%", "%25").Replace("+", "%2b").Replace("&", "%26").Replace("'", "%27").Replace("\"", "%22"));
            }
            else
            {
                return HttpUtility.UrlEncode(sValue.Replace("%", "%25").Replace("+", "%2b").Replace("&", "%26").Replace("'", "%27").Replace("\"", "%22"));
            }
        }

        /// <summary>
        /// Undoes stringEncode when called with the same iLevel and key: URL-decoding and
        /// unescaping come first, then the same self-inverse character swap.
        /// </summary>
        public static string stringDecode(string sValue, int iLevel = 0)
        {
            if (iLevel > 0 && m_sEncodeKey != null)
            {
                string sortKey = m_sEncodeKey;

                StringBuilder sbSortedValue = new StringBuilder();
                for (int ichar = sortKey.Length - 1; ichar >= 0; ichar--)
                {
                    sbSortedValue.Append(sortKey[ichar]);
                }
                string sortedValue = sbSortedValue.ToString();
                sbSortedValue = null;

                // The %25 replacement runs last, so text that was literally %2b before encoding
                // comes back as %2b rather than a plus. For example a%252bb is URL-decoded to
                // a%2bb and then becomes a+b.
                sValue = HttpUtility.UrlDecode(sValue).Replace("%2b", "+").Replace("%26", "&").Replace("%27", "'").Replace("%22", "\"").Replace("%25", "%");

                List<string> sChars = new List<string>();
                for (int ichar = 0; ichar < sValue.Length; ichar++)
                {
                    sChars.Add(sValue.Substring(ichar, 1));
                }

                string sDecoded = "";
                int iKeyPos = -1;
                for (int iValuePos = 0; iValuePos < sChars.Count; iValuePos++)
                {
                    iKeyPos = sortKey.IndexOf(sChars[iValuePos]);
                    if (iKeyPos >= 0)
                    {
                        sDecoded += sortedValue.Substring(iKeyPos, 1);
                    }
                    else
                    {
                        sDecoded += sChars[iValuePos];
                    }
                }
                sChars = null;

                return sDecoded;
            }
            else
            {
                return HttpUtility.UrlDecode(sValue).Replace("%2b", "+").Replace("%26", "&").Replace("%27", "'").Replace("%22", "\"").Replace("%25", "%");
            }
        }

        /// <summary>
        /// Builds the page fragments for the session and tries to open the user's colloa session.
        /// It returns true only when that session was already open or has just been opened; every
        /// other path writes a login or error page and returns false. With a null res, only the
        /// head and foot fragments are refreshed in the session. A null req writes the
        /// invalid-session page instead.
        /// </summary>
        public static bool colloaLogin(HttpApplicationState appNet, HttpSessionState ssNet, HttpRequest req, HttpResponse res)
        {
            if (req != null)
            {
                // The SSO user from the ASP.NET session is URL-encoded into a query fragment that
                // is passed to the login view.
                string sSSOUser = "ixtario.SSOUser=" + HttpUtility.UrlEncode(Convert.ToString(ssNet["SSOUser"])) + "&";

                string sHead, sFoot, sFormHead, sFormFoot;
                // sError starts out holding the rendered login page. On the domain sign-in path it
                // is reused to hold the user lookup query, which later code detects by its text.
                string sError = "";

                Icolloa_catalogue ac = ((Icolloa_session)appNet["colloaSession"])["catalogue"];
                HttpCookieCollection requestCookies = req.Cookies;
                // Head views receive the appName cookie value as their parameters, while feet get
                // none.
                string sParameters = "appName=" + (requestCookies["colloaV8.appName"] != null ? requestCookies["colloaV8.appName"].Value : "");
                // The view type comes from the colloaV8.viewType cookie when it is present.
                // Failing that, a viewType query value is saved into that cookie for later
                // requests and used now. With neither, the default getView rendering applies, and
                // in both the cookie case and this default the login page is rendered only when
                // res is non-null.
                if (requestCookies["colloaV8.viewType"] != null)
                {
                    string sViewType = requestCookies["colloaV8.viewType"].Value;
                    sHead = ac.getView2((int)appNet["system.ui.head"], sParameters, sViewType);
                    sFoot = ac.getView2((int)appNet["system.ui.foot"], "", sViewType);
                    sFormHead = ac.getView2((int)appNet["system.form.head"], sParameters, sViewType);
                    sFormFoot = ac.getView2((int)appNet["system.form.foot"], "", sViewType);
                    ssNet["profile.viewType"] = sViewType;
                    if (res != null)
                    {
                        sError = ac.getView2((int)appNet["system.ui.login"], (string)ssNet["client.ipTrust"] + sSSOUser + req.QueryString.ToString(), sViewType);
                    }
                }
                else if (res != null && req.QueryString["viewType"] != null)
                {
                    // Root path and a far-future expiry make the cookie apply site-wide and
                    // persist across visits.
                    res.Cookies["colloaV8.viewType"].Path = "/";
                    res.Cookies["colloaV8.viewType"].Expires = new DateTime(2050, 12, 31);
                    res.Cookies["colloaV8.viewType"].Value = req.QueryString["viewType"];
                    string sViewType = req.QueryString["viewType"];
                    sHead = ac.getView2((int)appNet["system.ui.head"], sParameters, sViewType);
                    sFoot = ac.getView2((int)appNet["system.ui.foot"], "", sViewType);
                    sFormHead = ac.getView2((int)appNet["system.form.head"], sParameters, sViewType);
                    sFormFoot = ac.getView2((int)appNet["system.form.foot"], "", sViewType);
                    ssNet["profile.viewType"] = sViewType;
                    sError = ac.getView2((int)appNet["system.ui.login"], (string)ssNet["client.ipTrust"] + sSSOUser + req.QueryString.ToString(), sViewType);
                }
                else
                {
                    sHead = ac.getView((int)appNet["system.ui.head"], sParameters);
                    sFoot = ac.getView((int)appNet["system.ui.foot"], "");
                    sFormHead = ac.getView((int)appNet["system.form.head"], sParameters);
                    sFormFoot = ac.getView((int)appNet["system.form.foot"], "");
                    if (res != null)
                    {
                        sError = ac.getView((int)appNet["system.ui.login"], (string)ssNet["client.ipTrust"] + sSSOUser + req.QueryString.ToString());
                    }
                }
                ac = null;

                // A skin cookie replaces every skin.css reference with the skin name plus .css, so
                // a skin value of blue gives blue.css, and the choice is kept in the session.
                if (requestCookies["profile.skin"] != null)
                {
                    string sSkin = requestCookies["profile.skin"].Value;
                    sHead = sHead.Replace("skin.css", sSkin + ".css");
                    sFoot = sFoot.Replace("skin.css", sSkin + ".css");
                    sFormHead = sFormHead.Replace("skin.css", sSkin + ".css");
                    sFormFoot = sFormFoot.Replace("skin.css", sSkin + ".css");
                    ssNet["profile.skin"] = sSkin;
                }
                // When the site has no skin folder, head links such as ../skin/blue/view.css are
                // rewritten to ../pad/skin/blue.css, while feet are stored unchanged. IndexOf must
                // return a value above zero, so a head that starts with ../skin is not rewritten.
                if (sHead.IndexOf("../skin") > 0 && (bool)appNet["presentWithoutSkinPath"])
                {
                    sHead = sHead.Replace("../skin", "../pad/skin").Replace("/view.css", ".css");
                    ssNet["system.ui.head"] = sHead;
                    ssNet["system.ui.foot"] = sFoot;
                    sFormHead = sFormHead.Replace("../skin", "../pad/skin").Replace("/view.css", ".css");
                    ssNet["system.form.head"] = sFormHead;
                    ssNet["system.form.foot"] = sFormFoot;
                }
                else
                {
                    ssNet["system.ui.head"] = sHead;
                    ssNet["system.ui.foot"] = sFoot;
                    ssNet["system.form.head"] = sFormHead;
                    ssNet["system.form.foot"] = sFormFoot;
                }

                // Everything below writes to res, so it runs only when a response is supplied.
                if (res != null)
                {
                    string sSSO = (string)appNet["system.ui.sso"];
                    if (sSSO.Length > 0)
                    {
                        int iDomainStart = sSSO.IndexOf("domain://");
                        if (iDomainStart >= 0)
                        {
                            sSSO = sSSO.Substring(iDomainStart + 9);

                            // The Windows identity must contain the domain followed by a
                            // backslash. An empty identity, or one from another domain, only
                            // appends a notice to the login page.
                            string sLogonUser = HttpContext.Current.Request.LogonUserIdentity.Name;
                            if (sLogonUser.Length == 0)
                            {
                                sError += "<div style='position:fixed;top:0px;right:0px;padding:2px 5px;color:goldenrod;background-color:black;'>" +
                                            "Please set Anonymous Authentication disabled and Windows Authentication enabled in IIS</div>";
                            }
                            else if (sLogonUser.IndexOf(sSSO + "\\") < 0)
                            {
                                sError += "<div style='position:fixed;top:0px;right:0px;padding:2px 5px;color:goldenrod;background-color:black;'>" +
                                            sLogonUser + " : invalid domain to automatically log in the system</div>";
                            }
                            else
                            {
                                string sAutoUser = sLogonUser.Substring((sSSO + "\\").Length).Replace("\"", "\"\"");
                                sSSO = sError;
                                sError = "select * from userX where name = \"" + sAutoUser + "\"";
                            }
                        }
                    }

                    // A login is attempted after a domain lookup or when a password cookie exists;
                    // otherwise only the login page is written.
                    if (sError.IndexOf("select * from userX") >= 0 || requestCookies["profile.password"] != null)
                    {
                        try
                        {
                            // The colloa session is created once per ASP.NET session and then
                            // reused. After a failed attempt it is still unopened, with a sid not
                            // above zero, so this call tries again with the same object.
                            Icolloa_session session = (Icolloa_session)ssNet["colloa"];
                            if (session == null)
                            {
                                session = ((Icolloa_application)appNet["colloaApplication"]).newSession();
                                session.set_variable("host", ssNet["host"]);
                                ssNet["colloa"] = session;
                            }
                            else if (session.sid > 0)
                            {
                                session = null;
                                return true;
                            }
                            string sUserAgent = HttpContext.Current.Request.UserAgent;
                            if (sUserAgent != null)
                            {
                                // A client counts as mobile when the browser reports a mobile
                                // device or the user agent names neither Windows NT nor Macintosh;
                                // phone is set only for the listed user-agent markers.
                                session.set_variable("client.mobile", req.Browser.IsMobileDevice || !sUserAgent.Contains("Windows NT") && !sUserAgent.Contains("Macintosh"));
                                session.set_variable("client.phone", sUserAgent.Contains("Android") || sUserAgent.Contains("iPhone") || sUserAgent.Contains("Windows Phone") || sUserAgent.Contains("MQQBrowser"));
                            }
                            // Any client cookies that exist are copied into session variables
                            // before opening, so they are already in place when open runs.
                            HttpCookie requestCookie = null;
                            if ((requestCookie = requestCookies["colloaV8.appName"]) != null)
                            {
                                session.set_variable("client.appName", requestCookie.Value);
                                requestCookie = null;
                            }
                            if ((requestCookie = requestCookies["colloaV8.deviceToken"]) != null)
                            {
                                session.set_variable("client.deviceToken", requestCookie.Value);
                                requestCookie = null;
                            }
                            if ((requestCookie = requestCookies["colloaV8.subSystem"]) != null)
                            {
                                session.set_variable("client.subSystem", requestCookie.Value);
                                requestCookie = null;
                            }
                            if ((requestCookie = requestCookies["profile.skin"]) != null)
                            {
                                session.set_variable("profile.skin", requestCookie.Value);
                                requestCookie = null;
                            }
                            if (sError.IndexOf("select * from userX") >= 0)
                            {
                                // The lookup is turned into a nameLogin query, and a null result
                                // means no such user exists.
                                string sNameLogin = ((Icolloa_dbs)appNet["colloaDbs"]).executeScalar(sError.Replace("select * from userX", "select nameLogin from userX"));
                                if (sNameLogin == null)
                                {
                                    // sSSO holds the rendered login page at this point, so a
                                    // non-empty one is shown with the notice. The message strips
                                    // the query prefix, which leaves the where clause naming the
                                    // user.
                                    if (sSSO.Length > 0)
                                    {
                                        res.Write(sHead.Replace("[!name]", "Login"));
                                        res.Write(sSSO + "<div style='position:fixed;top:0px;right:0px;padding:2px 5px;color:goldenrod;background-color:black;'>" +
                                                    sError.Replace("select * from userX", "") + " : user not found in the system</div>");
                                        res.Write(sFoot);
                                    }
                                    else
                                    {
                                        res.Write("error# " + sError.Replace("select * from userX", "") + " : user not found in the system");
                                    }
                                    session = null;
                                    return false;
                                }
                                // Domain sign-in opens with an empty password and passes the
                                // lookup query as the third argument.
                                session.open(sNameLogin, "", sError);
                            }
                            else
                            {
                                // The password path URL-decodes the profile.nameLogin cookie but
                                // passes the password cookie as it is. If the name cookie is
                                // absent, the resulting exception is caught below and shown on the
                                // login page.
                                session.open(HttpUtility.UrlDecode(requestCookies["profile.nameLogin"].Value), requestCookies["profile.password"].Value, null);
                            }

                            // The logged-in catalogue takes the view type chosen earlier and
                            // renders the catalogue head and foot once per session. It and the
                            // workflow, user, dbs and im services are then cached in the ASP.NET
                            // session for later pages.
                            Icolloa_catalogue catalogue = session["catalogue"];
                            if (ssNet["profile.viewType"] != null)
                            {
                                catalogue.viewType = (string)ssNet["profile.viewType"];
                            }
                            ssNet["system.catalogue.head"] = catalogue.getView(catalogue.getSidByName("system.catalogue.head", Type.Missing), "");
                            ssNet["system.catalogue.foot"] = catalogue.getView(catalogue.getSidByName("system.catalogue.foot", Type.Missing), "");
                            ssNet["catalogue"] = catalogue;
                            catalogue = null;

                            ssNet["workflow"] = session["workflow"];
                            ssNet["user"] = session["user"];
                            ssNet["dbs"] = session["dbs"];
                            ssNet["im"] = session["im"];

                            // The logged-in user's uid goes into a site-wide, long-lived cookie.
                            res.Cookies["profile.sidLogin"].Path = "/";
                            res.Cookies["profile.sidLogin"].Expires = new DateTime(2050, 12, 31);
                            res.Cookies["profile.sidLogin"].Value = ((Icolloa_user)ssNet["user"]).uid.ToString();
                            // With a key configured, it is given to the colloa session and to the
                            // browser through a cookie; without one, the cookie is removed from
                            // the response.
                            if (m_sEncodeKey != null)
                            {
                                session.set_variable("profile.encodeKey", m_sEncodeKey);
                                res.Cookies["profile.encodeKey"].Path = "/";
                                res.Cookies["profile.encodeKey"].Expires = new DateTime(2050, 12, 31);
                                res.Cookies["profile.encodeKey"].Value = m_sEncodeKey;
                            }
                            else
                            {
                                res.Cookies.Remove("profile.encodeKey");
                            }

                            session = null;
                            return true;
                        }
                        catch (Exception ex)
                        {
                            // Any failure while opening, such as rejected credentials, renders the
                            // login page with the exception message and falls through to return
                            // false.
                            res.Write(sHead.Replace("[!name]", "Login"));
                            res.Write(sError + "<div style='position:fixed;top:0px;right:0px;padding:2px 5px;color:goldenrod;background-color:black;'>" + ex.Message + "</div>");
                            res.Write(sFoot);
                        }
                    }
                    else
                    {
                        // With no credentials to try, only the login page and any domain notice
                        // are written.
                        res.Write(sHead.Replace("[!name]", "Login"));
                        res.Write(sError);
                        res.Write(sFoot);
                    }
                }
                return false;
            }
            else
            {
                // Without a request, an invalid-session page is written that calls windowClose
                // after three seconds.
                res.Write("<html><head><script src='../common/view.js'></script></head><body><br><p align=center>&otimes; invalid session</p><script language=javaScript>setTimeout('windowClose();',3000);</script></body></html>");
                return false;
            }
        }
    }
}
