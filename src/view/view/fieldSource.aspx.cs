/*
 * Renders the choices for a field source from the session catalogue, dispatching on the decoded
 * source value. A list:caption pair renders a named list by caption, text starting with "select "
 * renders through a tree or list form id held in application state, and anything else is taken as
 * a list name and rendered with an empty caption. A missing catalogue yields the invalid-session
 * message, and exceptions go through the error template.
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
    public class fieldSource : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Expires = -1;
            
            Icolloa_catalogue catalogue = (Icolloa_catalogue)Session["catalogue"];
            if (catalogue == null)
            {
                Response.Write(Application["system.ui.invalidSession"]);
                return;
            }
            
            try
            {
                string source = Server.UrlDecode(Request.QueryString["source"]);
                
                int n = source.IndexOf(":");
                // A colon after index 0 takes the list:caption path; otherwise the statement test
                // is case-sensitive and needs "select " at index 0, so "SELECT x" is treated as a
                // list name.
                if (n > 0)  //list:caption
                    Response.Write(catalogue.getView(catalogue.getSidByName(source.Substring(0, n)), source.Substring(n + 1)));
                else if (source.IndexOf("select ") == 0)  //select sql
                {
                    // A statement returning both ",psid" and ",stype" columns is shown with the
                    // tree form, any other with the list form; both pass the session's view type
                    // and 200 to getView2.
                    if (source.IndexOf(",psid") > 0 && source.IndexOf(",stype") > 0)  //tree
                        Response.Write(catalogue.getView2((int)Application["form.fieldSource.tree"], source, catalogue.viewType, 200));
                    else
                        Response.Write(catalogue.getView2((int)Application["form.fieldSource.list"], source, catalogue.viewType, 200));
                }
                else    //caption
                    Response.Write(catalogue.getView(catalogue.getSidByName(source), ""));
            }
            catch (Exception error)
            {
                Response.Write(((string)Application["system.ui.error"]).Replace("[!error]", error.Message));
            }
        }
    }
}
