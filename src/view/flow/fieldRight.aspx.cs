/*
 * Lists the field ids found in a workflow's form HTML as checkboxes and puts the same list into
 * both the responsor and participant panels. The form comes from the session workflow's onInput
 * for the context in the query string. Nothing is rendered when the session has no workflow.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using comvcLib;

namespace view.flow
{
    public class fieldRight : System.Web.UI.Page
    {
        protected HtmlGenericControl oFieldListOfResponsor;
        protected HtmlGenericControl oFieldListOfParticipants;

        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Expires = -1;

            Icolloa_workflow wf = (Icolloa_workflow)Session["workflow"];
            if (wf != null)
            {
                int context = System.Convert.ToInt32(Request.QueryString["context"]);
                object form = System.Type.Missing;
                object obj = System.Type.Missing;
                object arg = System.Type.Missing;
                object actor = System.Type.Missing;
                object status = System.Type.Missing;
                string sForm;

                // Only the form output is used; the other ref values are ignored.
                wf.onInput(context, ref arg, ref actor, ref form, ref status, ref obj);
                sForm = form.ToString();

                string responsors = "";
                
                // Each ' id="' is read up to the next quote. Empty ids, ids starting with
                // mapping.dbf. and repeated ids are skipped, so id="a" id="mapping.dbf.x" id="a"
                // produces a single checkbox, a.
                int k = sForm.IndexOf(" id=\"", 0);
                int m;
                string fieldName;
                while (k > 0)
                {
                    m = sForm.IndexOf("\"", k + 5);
                    if (m <= 0)
                    {
                        break;
                    }

                    fieldName = sForm.Substring(k + 5, m - k - 5);
                    if (fieldName.Length > 0 && fieldName.IndexOf("mapping.dbf.") != 0 && responsors.IndexOf(" id=\"" + fieldName + "\"") < 0)
                    {
                        responsors += "<input type=checkbox id=\"" + fieldName + "\">" + fieldName + "</br>";
                    }

                    k = sForm.IndexOf(" id=\"", m + 1);
                }
                
                oFieldListOfResponsor.InnerHtml = responsors;
                // Both panels receive the same HTML, so their checkbox ids are identical.
                oFieldListOfParticipants.InnerHtml = responsors;
            }
        }
    }
}
