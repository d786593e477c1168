/*
 * HTTP handler that runs one workflow step in a single request and writes the result. It takes the
 * workflow engine from session or, for permitted sids, from the application. It starts an
 * instance, reads its pending form through onInput, and may submit the requested action and read
 * again. The final onInput result selects the output: raw processForm for workflowstop, or an HTML
 * form page for workflowform or formtaskflow. Each path stops the started instance, and a failure
 * is written as "error# " plus the message.
 */
using System;
using System.Web;

using comvcLib;
using colloaLib;

namespace view.mvc
{
	public class workflowBatch : IHttpHandler, System.Web.SessionState.IReadOnlySessionState
	{
		public void ProcessRequest(HttpContext context)
		{
			// An expiry of -1 minutes makes the page stale at once, so browsers fetch each step
			// again.
			context.Response.Expires = -1;
			context.Response.Buffer = true;

			string pars = null;

			Icolloa_workflow workflow = (Icolloa_workflow)context.Session["workflow"];
			if (workflow == null)
			{
				// Without a session workflow, the sid must appear in this comma-delimited list,
				// with commas on both sides; otherwise the request is refused.
				if (((string)context.Application["system.workflowBatch.rightX"]).IndexOf("," + context.Request.QueryString["sid"] + ",") < 0)
				{
					context.Response.Write("error# no right for system.workflowBatch");
					return;
				}

				Icolloa_session session = (Icolloa_session)context.Application["colloaSession"];
				workflow = session["workflow"];
				session = null;

				// Client facts are put ahead of the query string. The client counts as mobile when
				// the browser caps say so or when the user agent names neither Windows NT nor
				// Macintosh. It counts as a phone for Android, iPhone, Windows Phone or
				// MQQBrowser. For example, an Android user agent gives
				// "client.mobile=True&client.phone=True". The host comes from X-Forwarded-For, or
				// else from REMOTE_ADDR.
				string UA = HttpContext.Current.Request.UserAgent;
				if (UA == null)
					pars = context.Request.QueryString.ToString();
				else
				{
					pars = "client.mobile=" + (context.Request.Browser.IsMobileDevice || (!UA.Contains("Windows NT") && !UA.Contains("Macintosh")));
					pars += "&client.phone=" + (UA.Contains("Android") || UA.Contains("iPhone") || UA.Contains("Windows Phone") || UA.Contains("MQQBrowser"));
					UA = context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
					if (UA == null) UA = context.Request.ServerVariables["REMOTE_ADDR"];
					pars += "&client.host=" + UA;
					pars += "&" + context.Request.QueryString.ToString();
				}
			}
			else
				pars = context.Request.QueryString.ToString();

			// wid stays 0 until start succeeds, so the catch block stops only an instance that was
			// actually started.
			int wid = 0;
			try
			{
				string action = context.Request.QueryString["action"];
				// Only action 10 passes the posted viewState into start; other actions start with
				// an empty string.
				wid = workflow.start(Convert.ToInt32(context.Request.QueryString["sid"]), pars, action == "10" ? context.Request.Form["viewState"] : "");

				// The out values start as Type.Missing so that later checks can tell which ones
				// onInput filled.
				object processForm = Type.Missing;
				object formData = null;
				object formScript = Type.Missing;
				object formButton = Type.Missing;
				object formActionNames = Type.Missing;
				string ret = workflow.onInput(wid, ref processForm, ref formData, ref formButton, ref formActionNames, ref formScript).ToLower();

				// The action is submitted only when the workflow has not already stopped and the
				// request names an action.
				if (ret.IndexOf("workflowstop") < 0 && action != null)
				{
					string viewState = context.Request.QueryString["viewState"];//for queryString action=10
					if (viewState != null)
						workflow.submitInput(wid, Convert.ToInt32(action), context.Request.QueryString["actionName"], viewState, Type.Missing, Type.Missing, Type.Missing);
					else
					{
						viewState = context.Request.Form["viewState"];//for form action=10
						// When htmlEncoded is present, the posted viewState is decoded and its
						// %0A, &lt; and &gt; escapes are turned back into a newline, < and >.
						if (viewState != null && context.Request.QueryString["htmlEncoded"] != null)
							viewState = Global.stringDecode(viewState, 1).Replace("%0A", "\n").Replace("&lt;", "<").Replace("&gt;", ">");
						workflow.submitInput(wid, Convert.ToInt32(action), context.Request.QueryString["actionName"], viewState, Type.Missing, Type.Missing, Type.Missing);
					}

					// The second onInput sends throwaway variables for the last two outputs, so
					// formActionNames and formScript keep the values from the first call.
					object useless1 = Type.Missing;
					object useless2 = Type.Missing;
					ret = workflow.onInput(wid, ref processForm, ref formData, ref formButton, ref useless1, ref useless2).ToLower();
				}

				// Only a result that begins with workflowstop counts here, and processForm is
				// written only if onInput supplied it.
				if (ret.IndexOf("workflowstop") == 0)
				{
					if (processForm != Type.Missing)
						context.Response.Write(processForm);
				}
				else if (ret == "workflowform")
				{
					// The caller is logged in without a response object before the session's head
					// and foot templates are read.
					Global.colloaLogin(context.Application, context.Session, context.Request, null);

					context.Response.Write(((string)context.Session["system.form.head"]).Replace("[!name]", context.Server.HtmlEncode(context.Request.QueryString["name"])));

					if (formData.GetType() == typeof(string))
					{
						context.Response.Write("<form onsubmit='return false;'>" + formData + "</form>");
						context.Response.Write("<form method='post'><input type=hidden id=viewState name=viewState></form>");
					}

					if (formScript.GetType() == typeof(string))
						context.Response.Write(formScript);

					// This writes workflowActionsShow("buttons") or
					// workflowActionsShow("buttons","names"); the names are
					// JavaScript-string-encoded so that they cannot end the literal early.
					context.Response.Write("<script language=javaScript>workflowActionsShow(\"");
					if (formButton.GetType() == typeof(string))
						context.Response.Write(formButton);
					if (formActionNames.GetType() == typeof(string))
					{
						context.Response.Write("\",\"");
						context.Response.Write(System.Web.HttpUtility.JavaScriptStringEncode((string)formActionNames));//avoid break of formOnLoad()
					}
					context.Response.Write("\");formOnLoad();</script>");

					context.Response.Write(context.Session["system.form.foot"]);
				}
				else if (ret == "formtaskflow")
				{
					Global.colloaLogin(context.Application, context.Session, context.Request, null);

					context.Response.Write(((string)context.Session["system.form.head"]).Replace("[!name]", context.Server.HtmlEncode(context.Request.QueryString["name"])));
					context.Response.Write("<div class=formTaskflowContainer><form class=formTaskflow onsubmit='return false;'>" + formData + "</form></div>");
					context.Response.Write("<form method='post'><input type=hidden id=viewState name=viewState></form>");

					context.Response.Write("<script language=javaScript>workflowActionsShow(\"" + formButton + "\");");
					// The codes are read from last to first, and each of the codes 5, 91, 100, 120
					// and 150 adds one translated button while others are skipped; for example,
					// "5,150" writes saveDraft and then printForm.
					string[] buttons = ((string)formActionNames).Split(',');
					for (int i = buttons.Length - 1; i >= 0; i--)
					{
						if (buttons[i] == "5")
							context.Response.Write("workflowActionShow(translate['printForm'],5,1,1);");
						else if (buttons[i] == "91")
							context.Response.Write("workflowActionShow(translate['rejectTo'],91,1,1);");
						else if (buttons[i] == "100")
							context.Response.Write("workflowActionShow(translate['withdraw'],100,1,1);");
						else if (buttons[i] == "120")
							context.Response.Write("workflowActionShow(translate['forwardTo'],120,1,1);");
						else if (buttons[i] == "150")
							context.Response.Write("workflowActionShow(translate['saveDraft'],150,1,1);");
					}

					if (formScript.GetType() == typeof(string))
					{
						Icolloa_context_wrapper cw = workflow[wid];
						// For a script that uses opener: after more than one input, or on a record
						// that is not newly added, opener is cut off. Otherwise, if there is no
						// opener with a dbf.subject element, a hidden iframe is built and filled
						// with form.opener.source for the full request to act as opener.
						if (((string)formScript).IndexOf("opener") >= 0)
						{
							if (cw.totalInputs > 1 || ((ADODB._Recordset)processForm).EditMode != ADODB.EditModeEnum.adEditAdd)
								context.Response.Write("if(opener){try{opener=0;}catch(err){opener=null;}/*prevent to get data from opener again*/}");
							else
							{
								context.Response.Write("if(!opener||!opener.document.getElementById('dbf.subject')){");
								context.Response.Write("var _ifmOpener=document.createElement('IFRAME');_ifmOpener.style.display='none';document.documentElement.appendChild(_ifmOpener);");
								context.Response.Write("opener=_ifmOpener.contentWindow;_docOpener=opener.document;_docOpener.open();");
								context.Response.Write("_docOpener.write(ajax('" + ((string)context.Application["system.ui.localDir"]) + "catalogue?name=form.opener.source&" + context.Server.UrlEncode(cw.fullRequest) + "'));");
								context.Response.Write("_docOpener.close();_docOpener=null;}");
							}
						}

						// The user's own session is tried first and the application-wide one
						// second; the script is evaluated against the processForm recordset, and
						// <br> and &quot; are turned back into line breaks and quotes.
						Icolloa_session session = (Icolloa_session)context.Session["colloa"];
						if (session == null)
							session = (Icolloa_session)context.Application["colloaSession"];
						Icolloa_script script = session["script"];
						session = null;
						context.Response.Write(script.evalStringByRs((ADODB.Recordset)processForm, (string)formScript, 1, 0, cw.fullRequest).Replace("<br>", "\r\n").Replace("&quot;", "\""));
						cw = null;
						script = null;
					}

					context.Response.Write("formOnLoad();</script>");

					context.Response.Write(context.Session["system.form.foot"]);
				}
				else
					context.Response.Write("error# workflow stopped at " + ret + " instead of workflowstop");
				workflow.stop(wid);
				// Clearing wid keeps the catch block from stopping the same instance a second
				// time.
				wid = 0;
			}
			catch (Exception e)
			{
				if (wid > 0)
					workflow.stop(wid);
				context.Response.Write("error# " + e.Message);
			}

			workflow = null;
		}

		/// <summary>
		/// The handler keeps no instance fields, so one object can serve many requests.
		/// </summary>
		public bool IsReusable
		{
			get { return true; }
		}
	}
}
