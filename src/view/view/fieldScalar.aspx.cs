/*
 * Writes a catalogue view for a field's value source as the whole response, using the catalogue
 * object kept in session. The source query value picks either a named list with a caption or a
 * statement, which is rendered through the form id held in application state under
 * form.fieldScalar. When source is absent, sqlSource is decoded and rendered the same way. Any
 * exception is reported through the application's error template with its message filled in.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using comvcLib;

namespace view.view
{
    public class fieldScalar : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Expires = -1;
            
            Icolloa_catalogue catalogue = (Icolloa_catalogue)Session["catalogue"];
            // Without a catalogue in session the response is left empty and no error text is
            // written.
            if (catalogue == null)
                return;
            
            try
            {
                string source = Request.QueryString["source"];
                if (source != null)
                {
                    source = Server.UrlDecode(source);
                    
                    // A colon after the first character splits the value, e.g. "orders:Name" gives
                    // n=6, list name "orders" and caption "Name"; no colon, or one at index 0,
                    // sends the whole value to the statement branch.
                    int n = source.IndexOf(":");
                    if (n > 0)  //list:caption
                        Response.Write(catalogue.getView(catalogue.getSidByName(source.Substring(0, n)), source.Substring(n + 1)));
                    else    //select sql
                        Response.Write(catalogue.getView((int)Application["form.fieldScalar"], source));
                }
                else
                {
                    source = Request.QueryString["sqlSource"];
                    source = Server.UrlDecode(source);
                    
                    Response.Write(catalogue.getView((int)Application["form.fieldScalar"], source));
                }
            }
            catch (Exception error)
            {
                Response.Write(((string)Application["system.ui.error"]).Replace("[!error]", error.Message));
            }
        }
    }
}
