/*
 * Serves the pages that start, render, submit, print and upload for workflow forms and catalogue
 * items. They share objects kept in Session ("workflow", "user", "catalogue", "colloa") and fill
 * HTML head, foot and error templates from Session and Application. The workflow page starts a
 * context and redirects to a page whose name the context wrapper supplies. workflowForm1 renders a
 * context's body, or submits an action to it and returns the next page URL as plain text. print
 * and imXworkflow wrap catalogue or form output in the templates, and fieldFile stores uploads and
 * reports them to the parent window by script.
 */
using System;
using System.Globalization;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using cosvrLib;
using comvcLib;
using couserLib;
using colloaLib;

namespace view.view
{
	public class workflowForm1 : System.Web.UI.Page
	{
		
		/// <summary>
		/// Without an "action" query value, it writes the context's form body as HTML; with one, it
		/// submits that action and answers with only the URL of the next page.
		/// </summary>
		protected void  Page_Load(System.Object sender, EventArgs e)
		{
			Response.Expires = -1;
			Response.Buffer = true;
			
			string action = Request.QueryString["action"];
			int context = System.Convert.ToInt32(Request.QueryString["context"]);
			
			Icolloa_workflow workflow;
			if (action == null)
			{
				workflow = (Icolloa_workflow) Session["workflow"];
				if (workflow == null)
				{
					// Without a workflow in Session, control passes to the login routine and
					// nothing else is written.
					Global.colloaLogin(Application, Session, null, Response);
					return ;
				}
				try
				{
					object body = System.Type.Missing;
					object bodyType = System.Reflection.Missing.Value;
					object parameter = System.Reflection.Missing.Value;
					object execute = System.Reflection.Missing.Value;
					object floatingAttribute = System.Reflection.Missing.Value;
					workflow.onInput(context, ref body, ref bodyType, ref parameter, ref execute, ref floatingAttribute);
                    // When the flag is set, "../skin/a/view.css" becomes "../pad/skin/a/view.css"
                    // and then "../pad/skin/a.css". A match at position 0 is not rewritten.
                    if (((string)body).IndexOf("../skin") > 0 && (Boolean)Application["presentWithoutSkinPath"])
                    {
                        body = ((string)body).Replace("../skin", "../pad/skin").Replace("/view.css",".css");
                    }
					Response.Write(body);
				}
				catch (System.Exception err)
				{
					// Buffering is on, so Clear drops any partial body before the error page is
					// written in its place.
					Response.Clear();
					Response.Write(((System.String) Session["system.form.head"]).Replace("[!name]", "Error"));
					Response.Write(((System.String) Application["system.ui.error"]).Replace("[!error]", err.Message));
					Response.Write(Session["system.form.foot"]);
				}
				workflow = null;
				return ;
			}
			else
			{
				workflow = (Icolloa_workflow) Session["workflow"];
				if (workflow == null)
				{
					Response.Write("invalid session");
					return ;
				}
				try
				{
					// A viewState in the query string takes precedence over a posted form field;
					// the action must parse as an integer or the catch reports the error text.
					if (Request.QueryString["viewState"] != null)
						workflow.submitInput(context, System.Convert.ToInt32(action), Request.QueryString["actionName"], Request.QueryString["viewState"], System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
					else
						workflow.submitInput(context, System.Convert.ToInt32(action), Request.QueryString["actionName"], Request.Form["viewState"], System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
					Icolloa_context_wrapper wrapper = workflow[context];
					// The caller receives bare text such as "form.aspx?context=5&name=a+b" when
					// the wrapper returns "form", the context is 5 and the name is "a b".
					Response.Write(wrapper.onInput(System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value) + ".aspx?context=" + context + "&name=" + Server.UrlEncode(Request.QueryString["name"]));
					wrapper = null;
				}
				catch (System.Exception err)
				{
					Response.Write(err.Message);
				}
				workflow = null;
			}
		}
	}
	
	public class workflow : System.Web.UI.Page
	{
		
		/// <summary>
		/// Starts a workflow given by "sid" once the user holds the right on it, then redirects to
		/// the first page of the new context.
		/// </summary>
		protected void  Page_Load(System.Object sender, EventArgs e)
		{
			Response.Expires = -1;
			Response.Buffer = true;
			
			Icolloa_user user = (Icolloa_user) Session["user"];
			if (user == null)
			{
				// The login routine gets the request here; the user is read again only when it
				// reports success.
				if (Global.colloaLogin(Application, Session, Request, Response))
					user = (Icolloa_user) Session["user"];
				else
					return ;
			}
			
			int sid = System.Convert.ToInt32(Request.QueryString["sid"]);
			// Any result above zero counts as permission; otherwise the error template is shown
			// with "no right".
			if (user.checkRightObject("workflowX", sid, 0) > 0)
			{
				try
				{
					Icolloa_workflow workflow = (Icolloa_workflow) Session["workflow"];
					int context = workflow.start(sid, Request.QueryString.ToString(), Request.Form["viewState"]);
					Icolloa_context_wrapper wrapper = workflow[context];
					// Passing false does not end the response, so the lines after it still run.
					// The name is passed through from the query string as received.
					Response.Redirect(wrapper.onInput(System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value) + ".aspx?context=" + context + "&name=" + Request.QueryString["name"], false);
					wrapper = null;
					workflow = null;
				}
				catch (System.Exception err)
				{
					Response.Write(((System.String) Session["system.form.head"]).Replace("[!name]", "Error"));
					Response.Write(((System.String) Application["system.ui.error"]).Replace("[!error]", err.Message));
					Response.Write(Session["system.form.foot"]);
				}
			}
			else
			{
				Response.Write(((System.String) Session["system.form.head"]).Replace("[!name]", "Error"));
				Response.Write(((System.String) Application["system.ui.error"]).Replace("[!error]", "no right"));
				Response.Write(Session["system.form.foot"]);
			}
			
			user = null;
		}
	}
	
	public class print : System.Web.UI.Page
    {
        /// <summary>
        /// Writes a printable page either for a workflow context's form (when "context" is given)
        /// or for a catalogue item (from "catalogue" and "objects"). It wraps the output in the
        /// session head and foot and adds a print stylesheet.
        /// </summary>
        protected void Page_Load(System.Object sender, EventArgs e)
        {
            Icolloa_catalogue catalogue = (Icolloa_catalogue)Session["catalogue"];
            if (catalogue == null)
            {
                if (Global.colloaLogin(Application, Session, Request, Response))
                    catalogue = (Icolloa_catalogue)Session["catalogue"];
                else
                    return;
            }

            Response.Expires = (int)Application["system.ui.expires"];
            Response.Buffer = true;


            // For phone views, both quoting styles of the viewport meta tag are renamed so the
            // printed page does not use the mobile viewport. The page name is URL-decoded and then
            // HTML-encoded before going into the head.
            if (catalogue.viewType.IndexOf("viewPhone") >= 0)
            {
                Response.Write(((System.String)Session["system.form.head"]).Replace("<meta name=\"viewport\" ", "<meta name='viewport-disable' ").Replace("<meta name='viewport' ", "<meta name='viewport-disable' ").Replace("[!name]", HttpUtility.HtmlEncode(Server.UrlDecode(Request.QueryString["name"]))));
            }
            else
            {
                Response.Write(((System.String)Session["system.form.head"]).Replace("[!name]", HttpUtility.HtmlEncode(Server.UrlDecode(Request.QueryString["name"]))));
            }
            Response.Write("<link href='../pad/print.css' type='text/css' rel='stylesheet'>");

            try
            {
                if (Request.QueryString["context"] != null)
                {
                    Icolloa_workflow workflow = (Icolloa_workflow)Session["workflow"];
                    System.Object form = System.Type.Missing;
                    System.Object notice = null;
                    System.Object actions = System.Reflection.Missing.Value;
                    System.Object actionNames = System.Reflection.Missing.Value;
                    System.Object script = System.Reflection.Missing.Value;

                    // The ref arguments come back into notice, form and the rest; only form is
                    // written out.
                    workflow.onInput(System.Convert.ToInt32(Request.QueryString["context"]), ref notice, ref form, ref actions, ref actionNames, ref script);

                    // The appended script disables every INPUT element, so the printed form cannot
                    // be edited.
                    Response.Write(form + "<script language=javaScript>var ecPrint=document.getElementsByTagName('INPUT');for(var iPrint=0;iPrint<ecPrint.length;iPrint++) ecPrint[iPrint].disabled=true;</script>");
                    workflow = null;
                }
                else
                {
                    int sid = System.Convert.ToInt32(Request.QueryString["catalogue"]);
                    // Catalogue sid 0 skips the right check; "objects" is decrypted through the
                    // session utility before use. Other sids need a right check and pass "objects"
                    // as received.
                    if (sid == 0)
                    {
                        Icolloa_session session = (Icolloa_session)Session["colloa"];
                        Icolloa_utility utility = (Icolloa_utility)session["utility"];
                        // "&_print=1" is appended to the forwarded query string in both catalogue
                        // branches.
                        Response.Write(catalogue.getItem(sid, utility.decrypt(Request.QueryString["objects"], 1), Request.QueryString.ToString() + "&_print=1"));
                        utility = null;
                        session = null;
                    }
                    else
                    {
                        Icolloa_user user = (Icolloa_user)Session["user"];
                        if (user.checkRightObject("catalogueX", sid, R.Select) > 0)
                        {
                            Response.Write(catalogue.getItem(sid, Request.QueryString["objects"], Request.QueryString.ToString() + "&_print=1"));
                        }
                        else
                        {
                            Response.Write(((System.String)Application["system.ui.error"]).Replace("[!error]", "no right"));
                        }
                        user = null;
                    }
                }
            }
            catch (System.Exception err)
            {
                Response.Write(((System.String)Application["system.ui.error"]).Replace("[!error]", err.Message));
            }

            // Non-phone views open the print dialog at once and, after 5000 ms, ask whether to
            // close the window.
            if (catalogue.viewType.IndexOf("viewPhone") < 0)
            {
                Response.Write("<script language=javaScript>window.print();setTimeout(\"if(confirm(translate['closeAfterPrint'])) windowClose();\",5000);</script>");
            }
            Response.Write(Session["system.form.foot"]);
            
            catalogue = null;
        }

    }
	
	public class imXworkflow : System.Web.UI.Page
	{
		
		/// <summary>
		/// Renders the view registered under "client.imX.form", passing the whole query string,
		/// inside the session's ui head and foot templates.
		/// </summary>
		protected void  Page_Load(System.Object sender, EventArgs e)
		{
			// Unlike the other pages, this response may be cached for 60 minutes.
			Response.Expires = 60;
			Response.Buffer = true;
			Icolloa_catalogue catalogue = (Icolloa_catalogue) Session["catalogue"];
			if (catalogue == null)
			{
				if (Global.colloaLogin(Application, Session, Request, Response))
					catalogue = (Icolloa_catalogue) Session["catalogue"];
				else
					return ;
			}
			
			Response.Write(((System.String) Session["system.ui.head"]).Replace("[!name]", HttpUtility.HtmlEncode(Server.UrlDecode(Request.QueryString["name"]))));
			object missing = System.Reflection.Missing.Value;
			Response.Write(catalogue.getView(catalogue.getSidByName("client.imX.form", ref missing), Request.QueryString.ToString()));
			Response.Write(Session["system.ui.foot"]);
			catalogue = null;
		}
	}
	
	public class fieldFile:System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlGenericControl inform;
        protected System.Web.UI.HtmlControls.HtmlInputHidden fileType;

        /// <summary>
        /// Guards access, then either saves uploaded files (postback or _ajax=1) or writes a script
        /// that calls display with the "n" value.
        /// </summary>
        protected void Page_Load(System.Object sender, EventArgs e)
        {
            bool bAjax = Request.QueryString["_ajax"] == "1";

            Icolloa_session service = (Icolloa_session)Session["colloa"];
            // With no session or a session sid of zero or less, access depends on the referring
            // host. For host h, ",h," must appear in the comma-separated setting, and a missing
            // referrer checks ",,".
            if (service == null || service.sid <= 0)
            {
                string host = Request.UrlReferrer != null ? Request.UrlReferrer.Host : "";
                if (((string)Application["system.webService.rightX"]).IndexOf("," + host + ",") < 0)
                {
                    if (bAjax)
                    {
                        Response.Write("alert('error# invalid session and no right on " + host + "');");
                        Response.End();
                        return;
                    }
                    inform.InnerHtml = "error# invalid session and no right on " + host;
                    return;
                }
            }
            else if (Request.Path.IndexOf("/trial") >= 0)
            {
                Response.Write("error# not allowed in case of trial");
                return;
            }
            service = null;

            if (Request.QueryString["type"] != null)
            {
                fileType.Value = Request.QueryString["type"];
            }

            if (bAjax || IsPostBack)
                Save(bAjax);
            else
                inform.InnerHtml = "<script language=javaScript>display(" + scriptValue(Request.QueryString["n"]) + ");</script>";
        }

        /// <summary>
        /// Turns the "n" query value into a script argument. Empty gives "", so display() is called
        /// with no argument. " 12 " parses as a number and is emitted bare as 12, while abc becomes
        /// the quoted, escaped "abc".
        /// </summary>
        private static string scriptValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            double number;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return value.Trim();
            return HttpUtility.JavaScriptStringEncode(value, true);
        }

        /// <summary>
        /// Saves each posted file under the configured path in a year\month\ folder, named with the
        /// prefix plus a new GUID and the original extension. It builds script that reports each
        /// saved file to parent.onFieldFileUploaded.
        /// </summary>
        private void Save(bool bAjax)
        {
            string extensionPreventeds = (string)Application["system.files.extensionPrevented"];
            string path = (string)Application["system.files.path"];
            // Path and date are joined directly, so the configured path must end with a separator;
            // the month is not zero-padded (month 3 gives "3\").
            string date = DateTime.Now.Year + "\\" + DateTime.Now.Month + "\\";
            if (!System.IO.Directory.Exists(path + date))
                System.IO.Directory.CreateDirectory(path + date);
			
            string prefix = "";
            if (Request.QueryString["prefix"] != null)
                prefix = Request.QueryString["prefix"];

            string content = bAjax ? "" : "<script language=javaScript>";
            HttpFileCollection files = HttpContext.Current.Request.Files;
            try
            {
                // A prefix with '/', '\' or ':' could move the file outside the dated folder, so
                // it is rejected before any file is saved.
                if (prefix.IndexOfAny(new char[] { '/', '\\', ':' }) >= 0)
                    throw new System.Exception("invalid prefix");
                int i;
                for (i = 0; i < files.Count; i++)
                {
                    HttpPostedFile file = files[i];
                    String filename = Path.GetFileName(file.FileName);
                    if (filename != "")
                    {
                        String ext = Path.GetExtension(filename);
                        // The setting is a list of lowercase dotted extensions, each followed by a
                        // comma. For "a.EXE" the search is for ".exe,". A rejection throws, which
                        // stops the loop, and files saved before it have already been reported.
                        if (ext.Length > 0 && extensionPreventeds.Length > 0 && extensionPreventeds.IndexOf(ext.ToLower() + ",") >= 0)
                        {
                            throw new System.Exception("not allowed of " + ext + " file");
                        }

                        string fileName = prefix + System.Guid.NewGuid().ToString() + ext;
                        file.SaveAs(path + date + fileName);
                        // The arguments are the field name, content type, original file name,
                        // extension without its dot, stored relative path and byte length. All
                        // text values are JS-escaped inside the double quotes.
                        content += "parent.onFieldFileUploaded(\"" + HttpUtility.JavaScriptStringEncode(Request.QueryString["field"]) + "\", \"" + HttpUtility.JavaScriptStringEncode(file.ContentType) + "\", \"" + HttpUtility.JavaScriptStringEncode(filename) + "\", \"" + HttpUtility.JavaScriptStringEncode(ext.Length > 0 ? ext.Substring(1) : ext) + "\", \"" + HttpUtility.JavaScriptStringEncode(date + fileName) + "\", " + file.ContentLength + ");";
                    }
                    file = null;
                }
            }
            catch (System.Exception err)
            {
                content += "alert(\"" + HttpUtility.JavaScriptStringEncode(err.Message) + "\");";
            }

            // Ajax callers receive bare script and the response ends here. Postbacks get it
            // wrapped in a script tag, followed by the display call, inside the inform element.
            if (bAjax)
            {
                Response.Write(content);
                Response.End();
            }
            else
            {
                content += "display(" + scriptValue(Request.QueryString["n"]) + ");</script>";
                inform.InnerHtml = content;
            }
            
            files = null;
        }
		
		public fieldFile()
		{
		}
	}
}
