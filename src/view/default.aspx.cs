/*
 * Serves the start page. Query values are copied into long-lived root-path cookies, then the
 * cached "system.ui.default" HTML is written with its [!view], [!mvc] and [!user] placeholders
 * replaced. A "net.ssid" value sets the session cookie and returns early, and "urlRequest"
 * redirects to a same-host address, optionally stopping the session workflow first.
 */
namespace view {
	using System;
	using System.Web.UI;
	using colloaLib;
	using comvcLib;
	
	public class _default : Page {
		protected void Page_Load(object sender, EventArgs e) {
			if (Request.QueryString["appName"] != null) {
				// Each of these four cookies is written only when its query value is present, with
				// path "/" and a fixed far expiry so it survives across visits.
				Response.Cookies["colloaV8.appName"].Path = "/";
				Response.Cookies["colloaV8.appName"].Expires = new DateTime(2050,12,31);
				Response.Cookies["colloaV8.appName"].Value = Request.QueryString["appName"];
			}
			if (Request.QueryString["viewType"] != null) {
				Response.Cookies["colloaV8.viewType"].Path = "/";
				Response.Cookies["colloaV8.viewType"].Expires = new DateTime(2050,12,31);
				Response.Cookies["colloaV8.viewType"].Value = Request.QueryString["viewType"];
			}
			if (Request.QueryString["deviceToken"] != null) {
				Response.Cookies["colloaV8.deviceToken"].Path = "/";
				Response.Cookies["colloaV8.deviceToken"].Expires = new DateTime(2050,12,31);
				Response.Cookies["colloaV8.deviceToken"].Value = Request.QueryString["deviceToken"];
			}
			if (Request.QueryString["subSystem"] != null) {
				Response.Cookies["colloaV8.subSystem"].Path = "/";
				Response.Cookies["colloaV8.subSystem"].Expires = new DateTime(2050,12,31);
				Response.Cookies["colloaV8.subSystem"].Value = Request.QueryString["subSystem"];
			}
			if (Request.QueryString["net.ssid"] != null) {
				// Setting ASP.NET_SessionId makes later requests from this browser use the given
				// session id; this response takes its user name from "net.user", HTML-encoded.
				Response.Cookies["ASP.NET_SessionId"].Path = "/";
				Response.Cookies["ASP.NET_SessionId"].Expires = new DateTime(2050,12,31);
				Response.Cookies["ASP.NET_SessionId"].Value = Request.QueryString["net.ssid"];
				Response.Write(((string)Application["system.ui.default"]).Replace("[!view]", "view/").Replace("[!user]", Server.HtmlEncode(Request.QueryString["net.user"])));
				return;
			}
			
			if (Request.QueryString["urlRequest"] != null) {
				Icolloa_session colloa = (Icolloa_session)Session["colloa"];
				if (colloa != null) {
					// The workflow is stopped with argument 0 only for a signed-in session (sid
					// above 0) that asked for workflowInit.
					if (colloa.sid > 0 && Request.QueryString["workflowInit"] != null) {
						Icolloa_workflow workflow = (Icolloa_workflow)colloa["workflow"];
						workflow.stop(0);
						workflow = null;
					}
					colloa = null;
				}
				
				string urlRequest = Server.UrlDecode(Request.QueryString["urlRequest"]);
				// The target is resolved against the current URL, so relative paths pass;
				// "//other.host/x" resolves to other.host and is rejected.
				if (new Uri(Request.Url, urlRequest).Host != Request.Url.Host) {
					Response.Write("error# invalid urlRequest");
					return;
				}
				Response.Redirect(urlRequest, false);
				return;
			}
			
			Icolloa_session session = (Icolloa_session)Session["colloa"];
			if (session != null) {
				if (session.sid > 0) {
					if (Request.QueryString["workflowInit"] != null) {
						Icolloa_workflow workflow = (Icolloa_workflow)session["workflow"];
						workflow.stop(0);
						workflow = null;
					}
					// Only a signed-in session puts its user name into [!user]; a sid of 0 or
					// below, or no session at all, leaves it empty.
					Response.Write(((string)Application["system.ui.default"]).Replace("[!view]", "view/").Replace("[!mvc]", "mvc/").Replace("[!user]", session.user));
				} else {
					Response.Write(((string)Application["system.ui.default"]).Replace("[!view]", "view/").Replace("[!mvc]", "mvc/").Replace("[!user]", ""));
				}
				session = null;
				return;
			}
			Response.Write(((string)Application["system.ui.default"]).Replace("[!view]", "view/").Replace("[!mvc]", "mvc/").Replace("[!user]", ""));
		}
	}
}
