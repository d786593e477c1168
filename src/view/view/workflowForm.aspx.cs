/*
 * Serves one workflow step in two modes, chosen by whether the query string carries an action.
 * Without one, it asks the session's workflow object for the notice, form, script and action list
 * of the given context and writes them as an HTML page between session-held head and foot
 * templates. With one, it submits the view state to that workflow and writes back a plain-text URL
 * for the next page. Both modes read the same workflow from session state.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace view.view
{
	public class workflowForm : System.Web.UI.Page
	{
	
		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Buffering lets the catch block below call Response.Clear and drop a half-written
			// page.
			this.Response.Expires=-1; this.Response.Buffer=true;
			string action = this.Request.QueryString["action"];
			// A missing context parameter converts to 0, because Convert.ToInt32 returns 0 for
			// null.
			int context = System.Convert.ToInt32(this.Request.QueryString["context"]);
			if(action == null)
			{ // show...
#pragma warning disable 0219
				comvcLib.Icolloa_workflow workflow = (comvcLib.Icolloa_workflow)this.Session["workflow"];
				if (workflow == null) {
					Global.colloaLogin(this.Application, this.Session, null, Response);
					return;
				}
				try
				{
					Response.Write(((string)this.Session["system.form.head"]).Replace("[!name]",Server.HtmlEncode(Server.UrlDecode(Request.QueryString["name"]))));
					object notice, form, actionNames, script, actions;
					// Type.Missing is the default, so each output that onInput leaves unset is not
					// a string and its block below is skipped.
					notice = form = actionNames = script = actions = System.Type.Missing;
					workflow.onInput(context, ref notice, ref form, ref actions, ref actionNames, ref script);
					if(notice.GetType()==typeof(string)) {	//Show notice
						Response.Write("<p><img src='../images/information.gif'> "+notice+"</p>");
					}
					if(form.GetType()==typeof(string)) {	//form
						Response.Write("<form onsubmit='return false;'>"+form+"</form>");
						Response.Write("<form method='post'><input type=hidden id=viewState name=viewState></form>");
					}
					if(script.GetType()==typeof(string)) {
						Response.Write(script);
					}
					// This builds a call such as workflowActionsShow("actions","names"). The
					// second argument is added only when action names come back, and only that one
					// is JavaScript-encoded.
					Response.Write("<script language=javaScript>workflowActionsShow(\"");
					if(actions.GetType()==typeof(string)) {
						Response.Write(actions);
					}
					if(actionNames.GetType()==typeof(string)) {
						Response.Write("\",\"");
						Response.Write(System.Web.HttpUtility.JavaScriptStringEncode((string)actionNames));
					}
					Response.Write("\");formOnLoad();</script>");
					Response.Write(this.Session["system.form.foot"]);
				}
				catch (Exception ex)
				{
					Response.Clear();
					Response.Write(((string)this.Session["system.form.head"]).Replace("[!name]","Error"));
					Response.Write(((string)this.Application["system.ui.error"]).Replace("[!error]",ex.Message));
					Response.Write(this.Session["system.form.foot"]);
				}
				workflow=null;
				return;
			}
			// attempt to submit & visit new state. 
			comvcLib.Icolloa_workflow actionWorkflow = (comvcLib.Icolloa_workflow)this.Session["workflow"];
			// This mode answers with plain text, not the login redirect that the display mode
			// uses.
			if (actionWorkflow == null) { 
				this.Response.Write("invalid session"); 
				return;
			}
			try
			{
				string viewState = Request.QueryString["viewState"];
				// View state in the query string takes precedence over a posted form field.
				if(viewState!=null) {
					actionWorkflow.submitInput(context, System.Convert.ToInt32(action), Request.QueryString["actionName"], viewState, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
				} else {
					viewState = Request.Form["viewState"];
					if(viewState!=null && Request.QueryString["htmlEncoded"]!=null) {
						// The htmlEncoded flag restores newlines and angle brackets after
						// Global.stringDecode.
						viewState = Global.stringDecode(viewState, 1).Replace("%0A", "\n").Replace("&lt;", "<").Replace("&gt;", ">");
					}
					actionWorkflow.submitInput(context, System.Convert.ToInt32(action), Request.QueryString["actionName"], viewState, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
				}
				comvcLib.Icolloa_context_wrapper wrapper = actionWorkflow[context];
				// The body is a URL. If the wrapper returned "workflowForm" for context 3, the
				// output is "workflowForm.aspx?context=3&name=…".
				Response.Write(wrapper.onInput(System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value) + ".aspx?context=" + context + "&name=" + Server.UrlEncode(Request.QueryString["name"]));
				wrapper=null;
			}
			catch(Exception ex)
			{
				// On failure, the exception message is written in place of the URL.
				Response.Write(ex.Message);	
			}
			actionWorkflow=null;
		}
	}
}
