/*
 * HTTP handler that renders a catalogue search result between the session's form head and foot
 * templates. It takes the catalogue from session, logging in if the catalogue is missing. It then
 * checks the caller's right to the requested catalogue and checks the criteria against a fixed
 * grammar. Output comes from catalogue.getFinder, and errors are shown through the application's
 * error template.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;

using comvcLib;
using colloaLib;
using couserLib;

namespace view.mvc
{
	public class finderEx : IHttpHandler, System.Web.SessionState.IReadOnlySessionState
	{
		public void ProcessRequest(HttpContext context)
		{
			Icolloa_catalogue catalogue = (Icolloa_catalogue)context.Session["catalogue"];
			if (catalogue == null)
			{
				if (Global.colloaLogin(context.Application, context.Session, context.Request, context.Response))
					catalogue = (Icolloa_catalogue)context.Session["catalogue"];
				else
					return;
			}

			context.Response.Expires = (int)context.Application["system.ui.expires"];
			context.Response.Buffer = true;

			context.Response.Write(((string)context.Session["system.form.head"]).Replace("[!name]", context.Server.HtmlEncode(context.Server.UrlDecode(context.Request.QueryString["name"]))));
			context.Response.Flush();
			couserLib.Icolloa_user user = (couserLib.Icolloa_user)context.Session["user"];
			int catalogueID = Convert.ToInt32(context.Request.QueryString["catalogue"]);
			int sessionID = Convert.ToInt32(context.Request.QueryString["sid"]);
			// The caller is admitted by a per-user right or by the catalogue id in the
			// comma-delimited application list; the list needs a comma at both ends for its first
			// and last ids to match.
			if (user.checkRightObject("catalogueX", catalogueID, 0) > 0 || ((string)context.Application["system.cataloguePortal.rightX"]).IndexOf("," + context.Request.QueryString["catalogue"] + ",") >= 0)
			{
				string criteria = context.Request.QueryString["criteria"];
				string orderBy = context.Request.QueryString["orderBy"];
				// One condition is a column name, an operator, and then a quoted string, a number
				// or a #date# literal; for example, "name like 'a%' and id >= 5" passes.
				string condition = @"[\w\.\[\]]+\s*(=|<>|<=|>=|<|>|\s+like\s+)\s*('([^']|'')*'|-?[\d\.]+|#[\d\-/: ]+#)";
				bool criteriaValid = criteria == null || Regex.IsMatch(criteria, "^" + condition + @"(\s+(and|or)\s+" + condition + ")*$", RegexOptions.IgnoreCase);
				// The order clause is added only when criteria exist and orderBy holds only word
				// characters, dots, brackets, commas and spaces.
				if (criteria != null && orderBy != null && Regex.IsMatch(orderBy, @"^[\w\.\[\], ]+$"))
					criteria = criteria + " order by " + orderBy;
				try
				{
					if (!criteriaValid) throw new Exception("invalid criteria");
					context.Response.Write(catalogue.getFinder(catalogueID, sessionID, criteria, context.Request.QueryString.ToString(), context.Request.QueryString["pageRows"] != null ? Convert.ToInt32(context.Request.QueryString["pageRows"]) : catalogue.pageRows));
				}
				catch (Exception e)
				{
					context.Response.Write(((string)context.Application["system.ui.error"]).Replace("[!error]", e.Message));
				}
			}
			else
				context.Response.Write(((string)context.Application["system.ui.error"]).Replace("[!error]", "no right"));
			user = null;
			context.Response.Write(context.Session["system.form.foot"]);

			catalogue = null;
		}

		public bool IsReusable
		{
			get { return true; }
		}
	}
}
