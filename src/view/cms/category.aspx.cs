/*
 * Renders a catalogue view for the "sid" query value. The matching bulletin post's long0 is read
 * from the database and passed, with the whole query string, to the session catalogue's getView,
 * and the markup it returns is written out. Any exception becomes a minimal HTML page showing its
 * message.
 */
using colloaLib;
using comvcLib;
using codataLib;
using System;
using System.Web.UI;

namespace view.cms
{
    public class category : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Expires = (int)Application["system.ui.expires"];

            try
            {
                int sid = Convert.ToInt32(Request.QueryString["sid"]);
                // A missing sid converts to 0 and is rejected here. A non-numeric one throws
                // during conversion and reaches the same handler.
                if (sid <= 0)
                    throw new Exception("invalid request");

                Icolloa_application app = (Icolloa_application)Application["colloaApplication"];
                Icolloa_dbs dbs = (Icolloa_dbs)app.objects["dbs"];

                dynamic pid = dbs.executeScalar("select long0 from postX where modello='postX.bulletin' and long0>0 and sid=" + sid);
                if(pid==null)
                    throw new Exception("invalid request");

                Icolloa_catalogue catalogue = ((Icolloa_session)Application["colloaSession"])["catalogue"];
                Response.Write(catalogue.getView((int)pid, Request.QueryString.ToString()));
            }
            catch(Exception ex)
            {
                Response.Write("<html><body>" + ex.Message + "</body></html>");
            }
        }
    }
}
