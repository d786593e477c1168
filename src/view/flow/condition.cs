/*
 * Fills three field dropdowns for building workflow conditions from the form body of the session
 * workflow's current context. Page_Load asks the workflow for that context's input and scans the
 * returned markup for each id="…" attribute. It adds each new field name to all three lists,
 * skipping ids that start with "mapping.dbf." and ids already added. It then appends "user.level"
 * to every list. Without a "workflow" object in Session, the lists stay empty.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using cosvrLib;
using comvcLib;
using colloaLib;

namespace view.flow
{
	public class condition : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlSelect oConditionF1;
		protected System.Web.UI.HtmlControls.HtmlSelect oConditionF2;
		protected System.Web.UI.HtmlControls.HtmlSelect oConditionF3;

		protected void  Page_Load(System.Object sender, EventArgs e)
		{
			Response.Expires = - 1;
			Icolloa_workflow workflow = (Icolloa_workflow) Session["workflow"];
			if (workflow != null)
			{
				// The third ref argument is the one whose value is read back as the markup to
				// scan.
				int context = System.Convert.ToInt32(Request.QueryString["context"]);
				System.Object body = System.Type.Missing;
				System.Object bodyType = System.Type.Missing;
				System.Object parameter = System.Type.Missing;
				System.Object execute = System.Type.Missing;
				System.Object attribute = System.Type.Missing;
				workflow.onInput(context, ref bodyType, ref parameter, ref body, ref execute, ref attribute);
				System.String content = body.ToString();
				// Starts with a comma so that even the first field can be matched as ",name," when
				// checking for duplicates.
				System.String fieldHasAdded = ",";
				System.String field;
				// For `<input id="amount">`, start is 7, the value begins at 11, end is the quote
				// at 17, and Substring(11, 6) gives "amount". The loop runs only while both
				// searches land past position 0.
				int start = content.IndexOf("id=\"", 0);
				int end = start > 0?content.IndexOf("\"", start + 4):0;
				while (start > 0 && end > 0)
				{
					field = content.Substring(start + 4, (end) - (start + 4));
					// IndexOf(...) != 0 drops only ids that begin with "mapping.dbf."; ids that
					// merely contain it are kept.
					if (field.Length > 0 && field.IndexOf("mapping.dbf.") != 0 && fieldHasAdded.IndexOf("," + field + ",") < 0)
					{
						oConditionF1.Items.Add(field);
						oConditionF2.Items.Add(field);
						oConditionF3.Items.Add(field);
						fieldHasAdded = fieldHasAdded + field + ",";
					}
					start = content.IndexOf("id=\"", end + 1);
					end = content.IndexOf("\"", start + 4);
				}
				
				oConditionF1.Items.Add("user.level");
				oConditionF2.Items.Add("user.level");
				oConditionF3.Items.Add("user.level");
			}
		}
	}
}
