/*
 * Prepends the catalogue view for the field source id stored under "form.fieldSource.userX" to the
 * existing oUserList markup, or shows a session error when no catalogue is in the session.
 */
namespace view.flow {
	using System;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using comvcLib;

	public class responsor : System.Web.UI.Page {
		protected System.Web.UI.HtmlControls.HtmlGenericControl oUserList;

		protected void Page_Load(object sender, System.EventArgs e) {
			Response.Expires = -1;
			Icolloa_catalogue catalogue = (Icolloa_catalogue)Session["catalogue"];
			if (catalogue == null) {
				oUserList.InnerHtml = "error# invalid session";
				return;
			}
			
			oUserList.InnerHtml = catalogue.getView((int)Application["form.fieldSource.userX"], "") + oUserList.InnerHtml;
			catalogue = null;
		}
	}
}
