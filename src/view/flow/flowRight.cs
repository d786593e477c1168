/*
 * Page class for the flow's right-hand view, with no server-side work on load.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using cosvrLib;
using comvcLib;
using colloaLib;
using couserLib;

namespace view.flow
{
	public class flowRight : System.Web.UI.Page
	{
		
		protected void  Page_Load(System.Object sender, EventArgs e)
		{
		}
	}
}
