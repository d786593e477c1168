/*
 * Saves the XML posted in the request body into the current context of the session workflow and
 * reports any problem as plain text starting with "error# ". The page loads the body as XML and
 * submits its markup as action 10 named "save". It then reads the context's input back and treats
 * a string result as an error message. An empty response means the save produced no error.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;
using cosvrLib;
using comvcLib;
using colloaLib;

namespace view.flow
{
	public class save : System.Web.UI.Page
	{
		
		protected void  Page_Load(System.Object sender, EventArgs e)
		{
			// A negative expiry makes the response already stale, so browsers fetch it again on
			// every request.
			Response.Expires = - 1;
			Icolloa_workflow workflow = (Icolloa_workflow) Session["workflow"];
			if (workflow == null)
			{
				Response.Write("error# invalid session");
				return ;
			}
			
			int context = System.Convert.ToInt32(Request.QueryString["context"]);
			try
			{
				XmlDocument objects = new XmlDocument();
				// Without a resolver, no external DTDs or entities are fetched while the posted
				// XML is parsed.
				objects.XmlResolver = null;
				objects.Load(Request.InputStream);
				workflow.submitInput(context, 10, "save", objects.InnerXml, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
				objects = null;
				
				object body = System.Type.Missing;
				object bodyType = System.Reflection.Missing.Value;
				object parameter = System.Reflection.Missing.Value;
				object execute = System.Reflection.Missing.Value;
				object floatingAttribute = System.Reflection.Missing.Value;
				// A string in the first ref argument after submitting is taken as the error text;
				// any other type counts as success.
				workflow.onInput(context, ref body, ref bodyType, ref parameter, ref execute, ref floatingAttribute);
				if (body.GetType() == typeof(System.String))
					Response.Write("error# " + body);
			}
			catch (System.Exception err)
			{
				Response.Write("error# " + err.Message);
			}
			workflow = null;
		}
	}
}
